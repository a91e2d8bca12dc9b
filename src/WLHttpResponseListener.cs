/*
 * Success gets a WLResponse; failure gets the raw HttpWebResponse and an exception.
 */
using System;
using System.Net;

namespace IBM.Fenmeto
{
    public interface WLHttpResponseListener
    {
        void onSuccess(WLResponse response);

        void onFailure(HttpWebResponse response, Exception e);
    }
}
