using System.Net;
using Windows.Storage;
using AuthWinRT;
#if WLBROWSER_CHALLENGEHANDLER
using AuthWinRTwp;
#endif

namespace IBM.Fenmeto
{
    class WLClientInstanceRegistrationRequest : WLRequest
    {
        public WLClientInstanceRegistrationRequest(WLRequestListener wlRequestListener, WLRequestOptions wlRequestData, WLConfig wlConfig)
            : base(wlRequestListener, wlRequestData, wlConfig)  { }

        protected override void addClientInstanceHeader(HttpWebRequest request, WLClientInstanceIdListener listener) {
            listener.onSuccess(null);
        }
    }
}
