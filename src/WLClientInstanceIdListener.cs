/*
 * Callback pair: a client id string on success, else a failure.
 */
using System;

namespace IBM.Fenmeto
{
    public interface WLClientInstanceIdListener
    {
        void onSuccess(String clientId);
        void onFailure(WLFailResponse e);
    }
}
