/*
 * Sends one request to the server and carries it through the challenge cycle. makeRequest builds
 * the URL once. sendRequest then either runs a blocking HttpClient GET for authorization URLs, or
 * builds an HttpWebRequest POST, gets client-id headers through two chained listeners, opens and
 * closes an empty request stream, and waits for the response on a platform-specific callback.
 * Responses go to processSuccessResponse or processExceptionResponse, which look for realm
 * challenges, successes and failures. While a challenge runs, handlers call submitAnswer or
 * removeExpectedAnswer on the shared wlAnswers map, and the request is sent again once no answer
 * in it is null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;
using System.Collections;
using AuthWinRT;
using System.Net.Http;
using Windows.Security.ExchangeActiveSyncProvisioning;
namespace IBM.Fenmeto
{
    /// <summary>
    /// One instance belongs to one logical request. Its URL, options and pending realm answers stay
    /// on the instance, so a challenge handler can resubmit the same request through submitAnswer
    /// or removeExpectedAnswer after the first attempt returns a challenge.
    /// </summary>
    internal class WLRequest
    {

        private WLRequestOptions requestOptions;
        private WLConfig config;
        private WLRequestListener requestListener;
        /// <summary>
        /// Built once in makeRequest, including the query string, and reused unchanged by every
        /// resend. The random x parameter therefore keeps its first value across resends.
        /// </summary>
        private String requestURL;
        /// <summary>
        /// Maps a realm name to its challenge answer. A null value means the realm's answer is
        /// still awaited, and any null blocks both the resend and the writing of the Authorization
        /// header.
        /// </summary>
        private Dictionary<String, Object> wlAnswers = new Dictionary<String, Object>();
        private String requestPath = "";
        internal static readonly String JSON_CLIENT_ID_KEY = "clientId";
        /// <summary>
        /// Keys of the one-line device JSON that getDeviceInfoJSONString puts in the deviceId
        /// header.
        /// </summary>
        internal static readonly String JSON_DEVICE_ID_KEY = "id";
        internal static readonly String JSON_OS_KEY = "os";
        internal static readonly String JSON_ENVIRONMENT_KEY = "environment";
        internal static readonly String JSON_MODEL_KEY = "model";
        



        /// <summary>
        /// Set by sendCustomRequest and read by its callbacks. A second custom request on the same
        /// instance replaces it, even if the first response is still pending.
        /// </summary>
        private WLResponseListener customResponseListener;
        /// <summary>
        /// Supplies the localized text for the exception thrown when device information cannot be
        /// read.
        /// </summary>
        private WLMessages msg = WLMessages.getInstance();

        internal IEnumerator enumerator { get; set; }

        /// <summary>
        /// Same as the four-argument constructor with shouldFailOnChallengeCancel set to false.
        /// </summary>
        internal WLRequest(WLRequestListener wlRequestListener, WLRequestOptions wlRequestOptions, WLConfig wlConfig)
            : this(wlRequestListener, wlRequestOptions, wlConfig, false)
        {


        }

        /// <summary>
        /// Only stores its arguments. Nothing is sent until makeRequest or sendCustomRequest is
        /// called.
        /// </summary>
        internal WLRequest(WLRequestListener wlRequestListener, WLRequestOptions wlRequestOptions, WLConfig wlConfig, bool shouldFailOnChallengeCancel)
        {
            this.config = wlConfig;
            this.requestListener = wlRequestListener;
            this.requestOptions = wlRequestOptions;
            this.shouldFailOnChallengeCancel = shouldFailOnChallengeCancel;
        }

        internal void makeRequest(String requestPath)
        {
            makeRequest(requestPath, false);
        }

        /// <summary>
        /// With isFullPath false, the path is appended directly to the application URL. With it
        /// true, the path is appended to the root URL after an inserted slash. Either way the query
        /// from getQueryURL follows a question mark, and the request is sent at once.
        /// </summary>
        internal void makeRequest(String requestPath, Boolean isFullPath)
        {
            this.requestPath = requestPath;

            if (!isFullPath)
                this.requestURL = config.getAppURL() + requestPath + "?" + getQueryURL(requestOptions);
            else
                this.requestURL = config.getRootURL() + "/" + requestPath + "?" + getQueryURL(requestOptions);
            // Sets requestURL before sending, because sendRequest and resendRequest both read it
            // from the field.
            this.sendRequest();

        }


        /// <summary>
        /// Last link of the client-id chain. Its success opens the request stream, and from then on
        /// the request's headers are fixed.
        /// </summary>
        public class OpenRequestStreamListener:WLClientInstanceIdListener
        {
            HttpWebRequest request;
            WLRequest parentObject;
            public OpenRequestStreamListener(WLRequest parent,HttpWebRequest request)
            {
                this.request = request;
                this.parentObject = parent;
            
            }
            public void onSuccess(String clientId)
            {
                // The clientId argument is not used here. The request itself is passed as async
                // state, which requestCallback casts back to HttpWebRequest.
                request.BeginGetRequestStream(new AsyncCallback(parentObject.requestCallback), request);
                                    
            }
            public void onFailure(WLFailResponse response)
            {
                // Attaches this request's options before forwarding, so the listener can tell
                // which request failed.
                response.setOptions(parentObject.requestOptions);
                parentObject.requestListener.onFailure(response);

            }

        }

        /// <summary>
        /// First link of the chain. It copies the client-id headers onto the request and only then
        /// hands control to the next listener.
        /// </summary>
        public class AddClientIdHeadersListener : WLClientInstanceIdListener
        {
            HttpWebRequest request;
            WLRequest parentObject;
            WLClientInstanceIdListener listener;

            public AddClientIdHeadersListener(WLRequest parent, HttpWebRequest request, WLClientInstanceIdListener listener)
            {
                this.request = request;
                this.parentObject = parent;
                this.listener = listener;
            }

            public void onSuccess(String clientId)
            {
                // Both values are read from the authorization manager when this runs, not from the
                // clientId argument. They must be set before the next listener opens the stream.
                request.Headers["X-WL-ClientId"] = WLAuthorizationManager.getInstance().getClientId();
                request.Headers["X-WL-S-ClientId"] = WLAuthorizationManager.getInstance().getSignedClientId();
                listener.onSuccess(clientId);

            }
            public void onFailure(WLFailResponse response)
            {
                response.setOptions(parentObject.requestOptions);
                parentObject.requestListener.onFailure(response);

            }




        }
                                        
        /// <summary>
        /// Synchronous GET used only for URLs containing v1/authorization. Redirects are turned
        /// off, so a 307 comes back here instead of being followed.
        /// </summary>
        private void sendAuthorizationRequest()
        {
            HttpClient postRequest = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseDefaultCredentials = true,
                    CookieContainer = WLCookieManager.cookieContainer,
                    UseCookies = true
                }
            );

            addHeaders(config, postRequest);            
            addExtraHeaders(postRequest);

            var cookies = WLClient.getInstance().getCookies();

            // The cookie string is added even when it is empty. The HttpWebRequest path adds it
            // only when it is non-empty.
            postRequest.DefaultRequestHeaders.Add(WLConsts.COOKIE, cookies);                            
            addExpectedAnswers(postRequest);
            // Order matters: standard headers, then option headers, then the cookie, then pending
            // answers, then global headers.
            WLClient.getInstance().addGlobalHeadersToHttpClientRequest(postRequest);

            // Result blocks the calling thread until the response arrives.
            var response = postRequest.GetAsync(requestURL).Result;
            // A 307 is wrapped without reading its body and passed to onSuccess.
            if (response.StatusCode == HttpStatusCode.TemporaryRedirect)
            {
                WLResponse result = new WLResponse(response, requestOptions);
                requestListener.onSuccess(result);
            }
            else
            {
                var resultText = response.Content.ReadAsStringAsync().Result;
                WLResponse result = new WLResponse(response, resultText, requestOptions);
                // Any other status is checked for challenges first. onSuccess is then called
                // whatever that check returned.
                checkResponseForChallenges(result);
                requestListener.onSuccess(result);
            }

        }

        /// <summary>
        /// Any exception thrown while building the request, including one from the device-info
        /// header, becomes a single UNEXPECTED_ERROR failure for the listener.
        /// </summary>
        private void sendRequest()
        {
            try
            {
                // Substring match: any URL that contains v1/authorization anywhere takes the
                // HttpClient path.
                if (requestURL.Contains("v1/authorization")) {

                    sendAuthorizationRequest();

                    return;
                }
                
                //Construct HTTP Post command with additional headers 
                if (!WLClient.getInstance().getGlobalHeaders().Contains("X-WL-Session"))
                {
                    // A new session id is created only when the global headers lack X-WL-Session.
                    // From then on, every request carries the same id through the global headers.
                    String randomUUID = Guid.NewGuid().ToString();
                    WLClient.getInstance().addGlobalHeader("X-WL-Session", randomUUID);
                }

                HttpWebRequest postRequest = (HttpWebRequest)HttpWebRequest.Create(requestURL);
                postRequest.Method = WLConsts.POST;
                // The body is always empty because requestCallback closes the stream without
                // writing, so all parameters travel in the query string.
                postRequest.ContentType = "application/x-www-form-urlencoded";

                addHeaders(config, postRequest);
                addExtraHeaders(postRequest);
                WLClient.getInstance().addGlobalHeadersToRequest(postRequest);
                addExpectedAnswers(postRequest);

                postRequest.CookieContainer = WLCookieManager.cookieContainer;

                String cookies = WLClient.getInstance().getCookies();
                if (!cookies.Equals(""))
                    postRequest.Headers[WLConsts.COOKIE] = cookies;
                // AddClientIdHeadersListener sets the client-id headers first and only then calls
                // OpenRequestStreamListener, which opens the request stream. Headers cannot be
                // changed once the stream is open, so this order must be kept.
                OpenRequestStreamListener openRequestStreamListener = new OpenRequestStreamListener(this, postRequest);
                // Returns without waiting. The rest of the send happens inside the listener
                // callbacks, and a failure to get the client id reaches requestListener.onFailure
                // through those listeners.
                addClientInstanceHeader(postRequest, openRequestStreamListener);
            }
            catch (Exception e)
            {
                requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
            }
        }

        /// <summary>
        /// Virtual, so a subclass can replace how the client-id headers are obtained. The supplied
        /// listener must run only after the headers are set.
        /// </summary>
        protected virtual void addClientInstanceHeader(HttpWebRequest request, WLClientInstanceIdListener listener)
        {
            
            AddClientIdHeadersListener addClientIdHeadersListener = new AddClientIdHeadersListener(this, request, listener);
            WLAuthorizationManager.getInstance().getclientInstanceIdHeader(addClientIdHeadersListener);
           
        }

        /// <summary>
        /// Runs after the stream is opened. Disposing the stream at once sends an empty body, and
        /// only then can the response be requested.
        /// </summary>
        private void requestCallback(IAsyncResult asyncResult)
        {
            try
            {
                HttpWebRequest postRequest = (HttpWebRequest)asyncResult.AsyncState;

                // End the stream request operation
                using (Stream postStream = postRequest.EndGetRequestStream(asyncResult)) { }

                

                // Both callbacks pass the response to the same processing methods. They differ
                // only in how the response is disposed.
                if (!WLUtils.isWindowsPhone())
                {
                    // Begin the response operation
                    postRequest.BeginGetResponse(new AsyncCallback(Windows8ResponseCallback), postRequest);
                }
                else
                {
                    // Begin the response operation
                    postRequest.BeginGetResponse(new AsyncCallback(WinPhoneResponseCallback), postRequest);
                }

                
            }
            catch (Exception e)
            {
                requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));
            }

        }

        /// <summary>
        /// Only WebException is handled here. Any other exception from processing leaves the
        /// callback without a call to the listener.
        /// </summary>
        async private void Windows8ResponseCallback(IAsyncResult asyncResult)
        {
            HttpWebRequest postRequest = (HttpWebRequest)asyncResult.AsyncState;

            try
            {
                HttpWebResponse response = (HttpWebResponse)postRequest.EndGetResponse(asyncResult);
                processSuccessResponse(response);                

            }
            catch (WebException ex)
            {
               
                processExceptionResponse(ex);
            }

           
        }

        
        /// <summary>
        /// Error statuses raise WebException from EndGetResponse, so they reach
        /// processExceptionResponse and not processSuccessResponse.
        /// </summary>
        private void WinPhoneResponseCallback(IAsyncResult asyncResult)
        {
            
            HttpWebResponse response = null;

            HttpWebRequest postRequest = (HttpWebRequest)asyncResult.AsyncState;

            try
            {
                // End the response operation; the response is disposed once it has been read.
                using (response = (HttpWebResponse)postRequest.EndGetResponse(asyncResult))
                {
                    processSuccessResponse(response);
                }

            }
            catch (WebException ex)
            {
                processExceptionResponse(ex);

            }
        }

        /// <summary>
        /// Decides between starting a challenge and reporting failure for an error status. Only 401
        /// and 403 are checked for challenges; every other status fails at once.
        /// </summary>
        private void processExceptionResponse(WebException ex)
        {
            bool isChallengeStarted = false;

            // A WebException with no response, such as a DNS or connection failure, has no status
            // to read: the host did not answer.
            HttpWebResponse failureResponse = (HttpWebResponse)ex.Response;
            if (failureResponse == null)
            {
                this.requestListener.onFailure(new WLFailResponse(WLErrorCode.UNRESPONSIVE_HOST, ex.Message, requestOptions));
                return;
            }

            // check if the response contains a challenge
            if (failureResponse.StatusCode.Equals(HttpStatusCode.Unauthorized) || failureResponse.StatusCode.Equals(HttpStatusCode.Forbidden))
            {
                WLResponse response = new WLResponse(failureResponse,requestOptions);
                // Calls onFailure only when no challenge started. A started challenge leaves the
                // listener waiting until an answer triggers a resend or failChallenge is called.
                isChallengeStarted = checkResponseForChallenges(response);

                if (!isChallengeStarted)
                    this.requestListener.onFailure(new WLFailResponse(response,requestOptions));

            }
            else
                this.requestListener.onFailure(new WLFailResponse(failureResponse, requestOptions));


            // Not reached on the unresponsive-host path, which returns before this line.
            failureResponse.Dispose();
        }

        /// <summary>
        /// Reads the whole body, inflating it first when needed, and then runs success handling. A
        /// status outside 2xx whose body lacks the success key reaches no listener call here.
        /// </summary>
        private void processSuccessResponse(HttpWebResponse response)
        {
            String responseText;
            bool isChallengeStarted = false;

            Stream s = response.GetResponseStream();
            // The gzip wrapper is added only when the Content-Encoding header names gzip. Any
            // other body is read as plain text.
            if ((response.Headers[WLConsts.CONTENT_ENCODING] != null) && (response.Headers[WLConsts.CONTENT_ENCODING].ToLower().Contains(WLConsts.WL_GZIP_HDR)))
            {
                // The decompressing stream wraps the raw stream, so the reader below sees plain
                // bytes.
                s = new SharpCompress.Compressors.Deflate.GZipStream(s, SharpCompress.Compressors.CompressionMode.Decompress);

            }

            responseText = new StreamReader(s).ReadToEnd();
            
            // The parsed JSON is used only for the success-key test in the next condition.
            JObject responseJSON = WLUtils.parseResponseTextToJSON(responseText);

            // Any 2xx, or a body carrying success data, goes through success handling first, then
            // the custom challenge check.
            if (((int)response.StatusCode >= 200 && (int)response.StatusCode <= 299) || (responseJSON != null && responseJSON[WLConsts.AUTHENTICATION_SUCCESS] != null))
            {
                WLResponse wlresponse = new WLResponse(response, requestOptions, responseText);
                // Tells each realm named under the success key that it succeeded, before any
                // custom challenge check.
                checkResponseForSuccesses(wlresponse);

                try
                {
                    // Let the client check if some custom challenge has arrived
                    isChallengeStarted = handleCustomChallenges(wlresponse);

                }
                catch (Exception e)
                {
                    // After this failure, isChallengeStarted stays false, so onSuccess below is
                    // still called for the same response.
                    requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));

                }

                if (!isChallengeStarted)
                {
                    // The notification subscription state is examined only on exactly 200. Errors
                    // there are logged and do not stop onSuccess.
                    if(response.StatusCode == HttpStatusCode.OK) {
                        // Update push token on server during ajax calls response
                        // code 200 (indicates success response)
                        try {
                            JObject responseObject = wlresponse.getResponseJSON();
                            WLClient client = WLClient.getInstance();
                            if(responseObject != null) {
                                JToken notificationSubscriptionState = responseObject[WLConsts.NOTIFICATION_SUBSCRIPTION_STATE];
                                if(notificationSubscriptionState != null) {
                                    client.processNotificationSubscriptionState(notificationSubscriptionState);
                                }
                            }
                        } catch(Exception e) {
                            WLUtils.LOG("Error updating push token on server ", e);
                        }
                    }
                    requestListener.onSuccess(wlresponse);

                }
                

            }
        }

        /// <summary>
        /// Returns true when the response was taken as a challenge or as a realm failure, so the
        /// caller does not report it again. Only JsonReaderException is caught in the two WL
        /// branches.
        /// </summary>
        private bool checkResponseForChallenges(WLResponse response)
        {
            bool isChallengeStarted = false;
            if (isWl401(response))
            {
                JObject responseJSON = response.getResponseJSON();
                // Example: a challenges object with keys realmA and realmB gives realms [realmA,
                // realmB], and wlAnswers gets both keys with null values. The request is sent
                // again only after both have non-null answers, or after the pending ones are
                // removed.
                List<String> realms = new List<string>();
      

                
                try
                {
                    JObject challenges = responseJSON.Value<JObject>(WLConsts.CHALLENGES);

                    // Build a JSON array of the realm name(s)
                    JArray array = new JArray( challenges.Properties().Select(p => p.Name).ToArray());

                    for (int i = 0; i < array.Count; i++)
                    {
                        realms.Add(WLUtils.trimDoubleQuotes(array[i].ToString()));

                    }

                    // Uses Dictionary.Add, so a realm already in wlAnswers throws
                    // ArgumentException, which this method does not catch.
                    setExpectedAnswers(realms);

                    foreach (String realm in realms)
                    {
                        JObject challengeJSON = challenges.Value<JObject>(realm);

                        // Ask for a the challenge handler, which is able to process the challenge and send back an answer
                        WLChallengeHandler wlChallengeHandler = WLClient.getInstance().getWLChallengeHandler(realm);
                        // With no registered handler the realm is only logged. Its null entry
                        // stays in wlAnswers, which holds back the resend.
                        if (wlChallengeHandler == null)
                        {
                           
                            WLUtils.LOG("Application will exit, because unexpected challenge handler arrived while using realm " + realm + ". Register the challenge handler using registerChallengeHandler().");
                        }
                        else
                        {

                            // process the challenge                            
                            wlChallengeHandler.startHandleChallenge(this, challengeJSON);
                        }

                    }

                }
                catch (JsonReaderException e)
                {
                    WLUtils.LOG("Wrong JSON arrived when processing a challenge in a 401 response. With " + e.Message,e);
                }

                // True even when parsing failed or no handler was found, so a 401 of this kind
                // never reaches onFailure from processExceptionResponse.
                isChallengeStarted = true;

            }
            else if (isWl403(response))
            {
                // check if response is a JSON with challenges
                JObject responseJSON = response.getResponseJSON();
                
                JObject challenges;
                bool failureReported = false;
                try
                {
                    // Realm failures sit under the authentication-failure key, each realm name
                    // mapped to its failure details.
                    challenges = responseJSON.Value<JObject>(WLConsts.AUTHENTICATION_FAILURE);

                    // Build a JSON array of the realm name(s)
                    JArray array = new JArray(challenges.Properties().Select(p => p.Name).ToArray());

                    for (int i = 0; i < array.Count; i++)
                    {
                        String realm = WLUtils.trimDoubleQuotes(array[i].ToString());
                        JObject challengeJSON = challenges.Value<JObject>(realm);

                        // Get the challenge handler and notify it about the failure.
                        WLChallengeHandler wlChallengeHandler = WLClient.getInstance().getWLChallengeHandler(realm);
                        // The first realm without a handler reports the failure; the request's
                        // listener hears it once however many such realms the 403 names.
                        if (wlChallengeHandler != null)
                        {
                            // The handler learns of the failure first, and then its queued
                            // requests are cleared.
                            wlChallengeHandler.handleFailure(challengeJSON);
                            wlChallengeHandler.clearWaitingList();
                        }
                        else if (!failureReported)
                        {
                            failureReported = true;
                            this.requestListener.onFailure(new WLFailResponse(response, requestOptions));
                        }

                    }


                }
                catch (JsonReaderException e)
                {
                    WLUtils.LOG("Wrong JSON arrived when processing a challenge in a 403 response. with " + e.Message,e);
                }

                // True whether or not a failure was reported above, so processExceptionResponse
                // does not report the 403 a second time.
                isChallengeStarted = true;
            }
            else
            {
                // handle the case, in which another realm than WL is processing challenges.
                isChallengeStarted = handleCustomChallenges(response);

            }

            return isChallengeStarted;

        }



        /// <summary>
        /// The client picks a handler from the response, or none. The handler receives this request
        /// and the response JSON, and can later answer through submitAnswer.
        /// </summary>
        private bool handleCustomChallenges(WLResponse response)
        {
            
            bool isChallengeStarted = false;
            ChallengeHandler ch = WLClient.getInstance().getChallengeHandler(response);

            if (ch != null)
            {
           
                ch.startHandleChallenge(this, response.getResponseJSON());
                isChallengeStarted = true;
            }

            return isChallengeStarted;
        }


        private bool isWl403(WLResponse response)
        {
            try
            {
                // Needs three things together: status 403, a parsed JSON body, and the
                // authentication-failure key in it. A JSON read error is logged and counts as
                // false.
                return (response.getStatus() == HttpStatusCode.Forbidden) && (response.getResponseJSON() != null) && (response.getResponseJSON()[WLConsts.AUTHENTICATION_FAILURE] != null);
            }
            catch (JsonReaderException e)
            {
                WLUtils.LOG(e.Message, e);
            }

            return false;
        }



        /// <summary>
        /// A response is a WL 401 only when its auth header equals the composite-challenge value
        /// exactly. Outside windowsphone8 the status must also be 401. On windowsphone8 the status
        /// must be 403, and the body, if it is JSON, must lack the authentication-failure key.
        /// </summary>
        private bool isWl401(WLResponse response)
        {
            // Workaround for Windows Phone:  Unfortunately, there is no access for the client to HttpStatusCode.Unauthorized (401)
            // response code no matter whether reading from JSON or not. This means we can't use the status
            // code to recognize the failure response.
            // AS A WORKAROUND, WP uses 403 wrapper.  The access to it's JSON doesn't enable using [] operator. So
            // we have to check the JSON for AUTHENTICATION_FAILURE string, and if not found it can be a native 401 response
            if (config.getEnvironment().CompareTo("windowsphone8") == 0)
            {
                
                
                // A 403 counts here only when its body is not JSON or lacks the
                // authentication-failure key, so it cannot also match isWl403.
                if (response.getStatus() == HttpStatusCode.Forbidden && (response.getResponseJSON() == null || response.getResponseJSON()[WLConsts.AUTHENTICATION_FAILURE] == null))
                {
                    // OAuth
                    string authHeaderValue = response.getHeaderValue(WLConsts.AUTHENTICATE) != null ? response.getHeaderValue(WLConsts.AUTHENTICATE) : response.getoAuthHeaderValue(WLConsts.AUTHENTICATE);
                    
                    if (authHeaderValue != null && authHeaderValue.Equals(WLConsts.COMPOSITE_CHALLENGE))
                    {
                        return true;
                    }
                    
                }
                return false;
            }
            else
            {
                // Oauth
                if (response.getStatus() == HttpStatusCode.Unauthorized)
                {
                    // The plain authenticate header is preferred. The OAuth form of the header is
                    // read only when the plain one is absent.
                    string authHeaderValue = response.getHeaderValue(WLConsts.AUTHENTICATE) != null ? response.getHeaderValue(WLConsts.AUTHENTICATE) : response.getoAuthHeaderValue(WLConsts.AUTHENTICATE);
                    
                    if (authHeaderValue != null && authHeaderValue.Equals(WLConsts.COMPOSITE_CHALLENGE))
                    {
                        return true;
                    }
                }
                return false;

            }


        }

        /// <summary>
        /// Runs before custom challenges are checked. For each realm named under the success key
        /// that has a handler, handleSuccess runs and then the handler's waiting list is released.
        /// </summary>
        private void checkResponseForSuccesses(WLResponse response)
        {
            JObject responseJSON = response.getResponseJSON();
            if (responseJSON == null)
                return;

            try
            {


                JObject authenticationSuccess = responseJSON.Value<JObject>(WLConsts.AUTHENTICATION_SUCCESS);
                // A body without the success key is an ordinary response and needs no realm
                // handling.
                if (authenticationSuccess == null)
                    return;

                // Build a JSON array of the realm names
                JArray array = new JArray(authenticationSuccess.Properties().Select(p => p.Name).ToArray());

                List<String> realms = new List<string>();
                for (int i = 0; i < array.Count; i++)
                {
                    realms.Add(WLUtils.trimDoubleQuotes(array[i].ToString()));
                }

                
                foreach (String realm in realms)
                {
                    // For each realm (with a success response), check if the that WLChallengeHandler exists 
                    // and notify about success, to exit challenge handling from waitingForAnswer state
                    JObject authenticationSuccessJSON = authenticationSuccess.Value<JObject>(realm);

                    WLChallengeHandler wlChallengeHandler = WLClient.getInstance().getWLChallengeHandler(realm);
                    if (wlChallengeHandler != null)
                    {
                        // Realms without a handler are skipped without logging.
                        wlChallengeHandler.handleSuccess(authenticationSuccessJSON);
                        wlChallengeHandler.releaseWaitingList();
                    }
                }

            }
            catch (Exception e)
            {
                // Reports failure, but processSuccessResponse continues and may still call
                // onSuccess for the same response.
                requestListener.onFailure(new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, e.Message, requestOptions));

            }
        }

        /// <summary>
        /// Indexer assignment replaces any value already set. Option headers and global headers
        /// added later can therefore override these.
        /// </summary>
        private void addHeaders(WLConfig config, HttpWebRequest postRequest)
        {
            postRequest.Accept = "text/javascript, text/html, application/xml, text/xml, */*";
            postRequest.Headers[WLConsts.X_REQUESTED_WITH] = WLConsts.XML_HTTP_REQUEST;
            postRequest.Headers[WLConsts.WL_X_VERSION_HEADER] = config.getApplicationVersion();
            // Calling this can throw FenmetoException when device information cannot be read.
            // sendRequest turns that into UNEXPECTED_ERROR.
            postRequest.Headers["deviceId"] = getDeviceInfoJSONString();
            
            // Uses the first entry of the user's language list as the Accept-Language value.
            postRequest.Headers[WLConsts.ACCEPT_LANGUAGE_HEADER] = Windows.System.UserProfile.GlobalizationPreferences.Languages[0];

            postRequest.Headers[WLConsts.WL_X_PLATFORM_VERSION] = config.getPlatformVersion();
        }

        /// <summary>
        /// Sets the same headers as the HttpWebRequest overload, on the client's default headers
        /// for the authorization GET.
        /// </summary>
        private void addHeaders(WLConfig config, HttpClient postRequest)
        {
            var requestHeaders = postRequest.DefaultRequestHeaders;
            requestHeaders.Add("Accept", "text/javascript, text/html, application/xml, text/xml, */*");
            requestHeaders.Add(WLConsts.X_REQUESTED_WITH, WLConsts.XML_HTTP_REQUEST);
            requestHeaders.Add(WLConsts.WL_X_VERSION_HEADER, config.getApplicationVersion());
            requestHeaders.Add("deviceId", getDeviceInfoJSONString());
            requestHeaders.Add(WLConsts.ACCEPT_LANGUAGE_HEADER, Windows.System.UserProfile.GlobalizationPreferences.Languages[0]);
            requestHeaders.Add(WLConsts.WL_X_PLATFORM_VERSION, config.getPlatformVersion());
        }

        /// <summary>
        /// Builds the device JSON with id, os, model and environment keys. A null OS or model
        /// becomes an empty string, so each key is always present.
        /// </summary>
        private string getDeviceInfoJSONString()
        {
            try
            {
                // this json is sent to the WL Server in the REQUEST Header
                JObject doc = new JObject();

                EasClientDeviceInformation device = new EasClientDeviceInformation();
                String model = device.FriendlyName;
                String os = device.OperatingSystem;
                
                doc.Add(JSON_DEVICE_ID_KEY, WLDeviceAuthManager.getInstance().getDeviceUUID());
                doc.Add(JSON_OS_KEY, os ?? "");
                doc.Add(JSON_MODEL_KEY, model ?? "");
                // Environment comes from the shared WLConfig instance, not from the config passed
                // to this request.
                doc.Add(JSON_ENVIRONMENT_KEY, WLConfig.getWLConfig().getEnvironment());
                String docText = doc.ToString();

                // Replace all newlines 
                docText = docText.Replace("\n", "");
                docText = docText.Replace("\r","");

                return docText;
            }
            catch (System.UnauthorizedAccessException e)
            {
                WLUtils.LOG(e.Message);
                // The original exception is kept as the inner exception.
                throw new FenmetoException(this.msg.getMessage("WLRequest.WL_CAPABILITY_ERROR"), e);
            }
            
        }

        /// <summary>
        /// Copies the caller's option headers onto the request. A name also set by addHeaders gets
        /// the caller's value, because the indexer replaces it.
        /// </summary>
        private void addExtraHeaders(HttpWebRequest postRequest)
        {

            WebHeaderCollection headers = requestOptions.getHeaders();
            if (headers == null)
                return;

            // Iterate
            foreach (string key in headers.AllKeys)
            {
                postRequest.Headers[key] = headers[key];
            }
        }

        private void addExtraHeaders(HttpClient postRequest)
        {
            WebHeaderCollection headers = requestOptions.getHeaders();
            if (headers == null)
                return;

            foreach (string key in headers.AllKeys)
            {
                // DefaultRequestHeaders.Add adds a value rather than assigning one. It also
                // validates, so a header that HttpClient rejects throws, and sendRequest reports
                // that as UNEXPECTED_ERROR.
                postRequest.DefaultRequestHeaders.Add(key, headers[key]);
            }
        }

        /// <summary>
        /// Example: parameters {a: 1} give a, then the AJAX flag set to true, then x with a random
        /// value from 0 to 999999, URL-encoded together. A caller parameter named x, or with the
        /// AJAX key, makes Dictionary.Add throw.
        /// </summary>
        private String getQueryURL(WLRequestOptions requestOptions)
        {
            Dictionary<String, String> properties = new Dictionary<String, String>();

            // Add extra parameters - these will be sent as part of the querystring instead of a a part of the body
            if ((requestOptions.getParameters() != null) && (requestOptions.getParameters().Count != 0))
            {
                foreach (String key in requestOptions.getParameters().Keys)
                {
                    properties.Add(key, requestOptions.getParameters()[key]);
                }
            }

            properties.Add(WLConsts.AJAX_REQUEST, WLConsts.TRUE);

            properties.Add("x", new Random().Next(0, 1000000).ToString());

            String queryURL = WLUtils.UrlEncode(properties);

            return queryURL;
        }

        internal WLRequestOptions getOptions()
        {
            return requestOptions;
        }


        /// <summary>
        /// Sends the same URL and options again. Any answers in wlAnswers are added as the
        /// Authorization header during the send.
        /// </summary>
        private void resendRequest()
        {
            if (requestURL != null)
            {
                this.sendRequest();
            }
            else
            {
                WLUtils.LOG("resendRequest failed: requestURL is null.");
            }

        }

        /// <summary>
        /// Marks each realm as awaiting an answer with a null entry.
        /// </summary>
        private void setExpectedAnswers(List<String> realms)
        {
            foreach (String realm in realms)
            {
                wlAnswers.Add(realm, null);
            }
        }

        /// <summary>
        /// Example: wlAnswers {realmA: "x"} becomes the compact header value {"realmA":"x"}. If any
        /// value is still null, the method returns with no header and keeps the map as it is.
        /// </summary>
        private void addExpectedAnswers(HttpWebRequest postRequest)
        {
            if (wlAnswers.Count == 0)
                return;

            JObject expectedAnswersJSON = new JObject();

            // construct answer string from dictionary
            foreach (KeyValuePair<String, Object> entry in wlAnswers)
            {
                String key = entry.Key;
                Object value = entry.Value;

                if (value == null)
                    return;

                try
                {
                    expectedAnswersJSON.Add(key, JToken.FromObject(value));
                }
                catch (JsonReaderException e)
                {
                    WLUtils.LOG(e.Message, e);
                    throw new Exception(e.Message);
                }
            }


            
            // Formatting.None keeps the JSON on one line, as a header value requires.
            postRequest.Headers[WLConsts.AUTHORIZATION] = expectedAnswersJSON.ToString(Newtonsoft.Json.Formatting.None);
            

            // Cleared only after the header is set, so each set of answers is sent once.
            wlAnswers.Clear();
        }

        private void addExpectedAnswers(HttpClient postRequest)
        {
            if (wlAnswers.Count == 0)
                return;

            JObject answersJSON = new JObject();

            // construct answer string from dictionary
            foreach (KeyValuePair<String, Object> answer in wlAnswers)
            {
                if (answer.Value == null)
                    return;

                try
                {
                    answersJSON.Add(answer.Key, JToken.FromObject(answer.Value));
                }
                catch (JsonReaderException e)
                {
                    WLUtils.LOG(e.Message, e);
                    throw new Exception(e.Message);
                }
            }

            String answersText = answersJSON.ToString(Newtonsoft.Json.Formatting.None);
            // TryAddWithoutValidation skips the scheme parsing that Add applies to Authorization,
            // whose value here is JSON.
            postRequest.DefaultRequestHeaders.TryAddWithoutValidation(WLConsts.AUTHORIZATION, answersText);

            wlAnswers.Clear();
        }

        /// <summary>
        /// Resends when no value in wlAnswers is null, and that includes an empty map. Errors from
        /// the resend are logged and not rethrown.
        /// </summary>
        private void resendIfNeeded()
        {
            Boolean readyToSend = true;

            if (wlAnswers == null)
                readyToSend = true;
            else
            {
                Dictionary<String, Object>.ValueCollection values = wlAnswers.Values;
                foreach (Object value in values)
                {
                    if (value == null)
                    {
                        readyToSend = false;
                        break;
                    }
                }
            }

            // resend the request if needed
            try
            {
                if (readyToSend)
                {
                    resendRequest();
                }

            }
            catch (Exception e)
            {
                WLUtils.LOG("error :: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Stops waiting on one realm. If every remaining realm already has an answer, or none
        /// remain, the request is sent again at once.
        /// </summary>
        internal void removeExpectedAnswer(String realm)
        {
            wlAnswers.Remove(realm);
            resendIfNeeded();
        }


        /// <summary>
        /// Tells the listener that the challenge this request waited on failed, with the
        /// handler's response, or with UNEXPECTED_ERROR when it gave none.
        /// </summary>
        internal void failChallenge(WLResponse response)
        {
            WLFailResponse failure = (response != null) ? new WLFailResponse(response) : new WLFailResponse(WLErrorCode.UNEXPECTED_ERROR, null, requestOptions);
            failure.setOptions(requestOptions);
            requestListener.onFailure(failure);
        }

        /// <summary>
        /// Three cases: a new realm with a non-null answer is added; a known realm is overwritten,
        /// even with null; a new realm with a null answer gets a null entry through the indexer.
        /// Any null entry holds back the resend.
        /// </summary>
        internal void submitAnswer(String realm, Object answer)
        {
            // This method doesn't need to check if the realm has actually started a challenge handling
            // If this had happened, the request was resent, and the have been registered
            if (!wlAnswers.ContainsKey(realm) && answer != null)
            {
                wlAnswers.Add(realm, answer);
            }
            else
            {
                wlAnswers[realm] = answer;
            }

            // Each call may resend. With two realms pending, the first answer leaves one null and
            // nothing is sent; the second answer sends the request.
            resendIfNeeded();

        }



        /// <summary>
        /// Builds a new HttpWebRequest from the caller's URI, headers and method, adds the
        /// standard, option, global and client-id headers, and forwards whatever response arrives
        /// to the given listener, with no challenge handling.
        /// </summary>
        internal async void sendCustomRequest(HttpWebRequest customRequest, Int32 timeoutInMs, WLResponseListener listener)
        {
            this.customResponseListener = listener;
            
            HttpWebRequest postRequest = WebRequest.CreateHttp(customRequest.RequestUri);
            // The caller's header collection object is assigned to the new request, and the
            // headers added below go into that collection.
            postRequest.Headers = customRequest.Headers;
            postRequest.Method = customRequest.Method;
            
            postRequest.ContentType = "application/x-www-form-urlencoded";
            addHeaders(this.config,postRequest);
            addExtraHeaders(postRequest);
            WLClient.getInstance().addGlobalHeadersToRequest(postRequest);

            // The client id is added synchronously here, unlike the listener chain used by
            // sendRequest.
            WLAuthorizationManager.getInstance().addClientIdHeaderToRequest(postRequest);

            
            // A GET has no request stream, so its response is asked for at once.
            if (postRequest.Method == WLConsts.GET)
                postRequest.BeginGetResponse(new AsyncCallback(customResponseCallback), postRequest);
            else
                postRequest.BeginGetRequestStream(new AsyncCallback(customRequestCallback), postRequest);
        

        }

        /// <summary>
        /// Set by the four-argument constructor; the three-argument constructor passes false.
        /// </summary>
        bool shouldFailOnChallengeCancel = false;

        private void customRequestCallback(IAsyncResult result) 
        {
            
            HttpWebRequest postRequest = (HttpWebRequest)result.AsyncState;
            
            Stream postStream = null;
            // The request stream is ended here, whether this callback runs before or after
            // BeginGetRequestStream returns in sendCustomRequest. A custom request sends no body.
            using (postStream = postRequest.EndGetRequestStream(result))
            {
            }
           


            // The response is requested only after the empty request stream has been closed.
            postRequest.BeginGetResponse(new AsyncCallback(customResponseCallback), postRequest);

            if (postStream != null)
                postStream.Dispose();
        }


        /// <summary>
        /// Only WebException is caught. A listener exception during success handling leaves this
        /// callback with the response undisposed.
        /// </summary>
        async private void customResponseCallback(IAsyncResult asyncResult)
        {
            HttpWebResponse response = null;

            HttpWebRequest postRequest = (HttpWebRequest)asyncResult.AsyncState;

            try
            {
                // The response is disposed below, after processCustomResponse has read it.
                response = (HttpWebResponse)postRequest.EndGetResponse(asyncResult);

                this.processCustomResponse(response, this.customResponseListener);
                response.Dispose();
               
            }
            catch (WebException e)
            {

                // As in processExceptionResponse, a WebException without a response means the
                // host did not answer.
                HttpWebResponse errorResponse = (HttpWebResponse)e.Response;
                if (errorResponse == null)
                {
                    customResponseListener.onFailure(new WLFailResponse(WLErrorCode.UNRESPONSIVE_HOST, e.Message, requestOptions));
                    return;
                }

                // Since the case is a failure, invoke error callback with original request
                customResponseListener.onFailure(new WLFailResponse(errorResponse, requestOptions));
                errorResponse.Dispose();
            }

           
        }


        /// <summary>
        /// Reads the whole body as text without gzip handling and gives it to onSuccess. Any
        /// response that reaches here is reported as success, whatever its status.
        /// </summary>
        private void processCustomResponse(HttpWebResponse response, WLResponseListener customResponseListener)
        {
            String stringResponse;

            Stream s = response.GetResponseStream();

            stringResponse = new StreamReader(s).ReadToEnd();
            JObject responseJSON = WLUtils.parseResponseTextToJSON(stringResponse);


            customResponseListener.onSuccess(new WLResponse(response, requestOptions, stringResponse));
            // The stream is disposed only after the listener returns, so the listener runs while
            // the stream is still open.
            s.Dispose();

        }
    }
}
