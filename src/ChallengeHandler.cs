using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;


namespace IBM.Fenmeto
{
    /// <summary>
    /// A request handler that accepts challenges issued by the server, and interpret them provide responses accordingly.<BR>
	/// See also the description of the <i>BaseChallengeHandler</i> class.
	/// </summary>

    public abstract class ChallengeHandler : BaseChallengeHandler<JObject>, WLResponseListener
    {
        /// <summary>
   /// Determines if the specified response is a ChallengeHandler response.
   /// </summary>
   /// <param name="response"></param>
   /// <returns>True if the specified response is a ChallengeHandler response.</returns>
        public abstract bool isCustomResponse(WLResponse response);

        /// <summary>
        /// The method represents the success action of a previously sent WLRequest.
        /// 
        /// </summary>
        /// <param name="response">The WLResponse object that represents the server response</param>

        public abstract void onSuccess(WLResponse response);

        /// <summary>
        /// The method represents the failure action of a previously sent WLRequest.
        /// </summary>
        /// <param name="failResponse"></param>

        public abstract void onFailure(WLFailResponse failResponse);
  
        /// <summary>
        /// The constructor for the challenge handler.
        /// </summary>
        ///  <param name="realmName"> name for the challengeHandler. Will be also tied up with the authorizer on the server side</param>

        public ChallengeHandler(string realmName)
            : base(realmName)
        {
        }


        /// <summary>
        /// Completes the challenge for this realm. Under the lock, the realm's expected answer is
        /// removed from the active request while it is still referenced, then the reference is
        /// dropped and waiting requests are released.
        /// </summary>
        protected void submitSuccess(WLResponse response)
        {
            lock (this)
            {
                activeRequest.removeExpectedAnswer(getRealm());
                activeRequest = null;
                releaseWaitingList();
            }
        }

        /// <summary>
        /// Sends a login form as a custom request. requestParameters always go into the query
        /// string, whichever method is used. Only "POST" and "GET" are accepted, in any case.
        /// </summary>
        protected void submitLoginForm(string requestURL, Dictionary<string, string> requestParameters, Dictionary<string, string> requestHeaders, int requestTimeoutInMs, string requestMethod)
        {

            string fullUrl;
   
            // The URL is treated as absolute when it starts with "http" and has a colon after
            // that; otherwise it is joined to the app URL.
            if (requestURL.IndexOf("http") == 0 && requestURL.IndexOf(":") > 0)
            {
                fullUrl = requestURL;
            }
            else
            {
                string applicationURL = WLConfig.getWLConfig().getAppURL();

                if (applicationURL.EndsWith("/") && requestURL.StartsWith("/"))
                {
                    requestURL = requestURL.Substring(1);
                }
                fullUrl = (applicationURL + requestURL);
            }
  
            // Every failure in this block, including the invalid method error, is rethrown as
            // INVALID_URI with the original as the inner exception.
            try
            {
                UriBuilder builder = new UriBuilder(fullUrl);
                string queryString = WLUtils.UrlEncode(requestParameters);

                fullUrl = fullUrl + "?" + queryString;
                HttpWebRequest request = WebRequest.CreateHttp(fullUrl);

               // Shares the client cookie container, so session cookies from connect are sent with
               // the login form.
               request.CookieContainer = WLCookieManager.cookieContainer;
                string cookie = WLClient.getInstance().getCookies();

               if(cookie!=null)
                 request.Headers[WLConsts.COOKIE] = cookie;


                if (requestMethod.ToUpper().CompareTo(WLConsts.POST) == 0)
                {
                    request.Method = WLConsts.POST;
                }
                else if (requestMethod.ToUpper().CompareTo(WLConsts.GET) == 0)
                {
                    requestMethod = WLConsts.GET;
                }
                else
                {
                    throw new FenmetoException(WLMessages.getInstance().getMessage("INVALID_REQUEST_METHOD"));
                }

                request.Headers[WLConsts.WL_X_VERSION_HEADER] = WLConfig.getWLConfig().getApplicationVersion();

                // Applied after the version header, so a caller header with the same name replaces
                // it.
                if (requestHeaders != null)
                {
                    foreach ( KeyValuePair<String,String> entry in requestHeaders )
                     {
                         request.Headers[entry.Key] = entry.Value;
                         
                     }
                }

        

                CustomHandlerRequestListener customListener = new CustomHandlerRequestListener();
                WLRequest req = new WLRequest(customListener, new WLRequestOptions(), WLConfig.getWLConfig());
                // This handler is passed to sendCustomRequest along with a listener whose
                // callbacks are empty.
                req.sendCustomRequest(request, requestTimeoutInMs, this);
            }
            catch (Exception e)
            {
                throw new FenmetoException(WLMessages.getInstance().getMessage("INVALID_URI"), e);
            }
        }

        /// <summary>
        /// Marks the options as coming from a challenge and sends them with this handler as the
        /// response listener, so the result reaches onSuccess or onFailure. A caller's options
        /// object is modified in place.
        /// </summary>
        protected void submitAdapterAuthentication(WLProcedureInvocationData invocationData, WLRequestOptions requestOptions)
        {
            if (requestOptions == null)
            {
                requestOptions = new WLRequestOptions();
            }
            requestOptions.setFromChallenge(true);

            WLClient.getInstance().sendInvoke(invocationData, this, requestOptions);
        }

        private string getQueryString(Dictionary<string, string> requestParameters)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<String, String> entry in requestParameters)
            {
                if (sb.Length > 0)
                {
                    sb.Append("&");
                }
                sb.Append(entry.Key).Append("=").Append(entry.Value);
            }
            WLUtils.LOG("Query string is " + sb.ToString());
            return sb.ToString();
        }
    }
}
