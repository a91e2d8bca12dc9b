using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Windows.UI.Xaml;
using System.Net;
using System.Net.Http;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;
using Windows.UI.Popups;




namespace IBM.Fenmeto
{
    /// <summary>
    /// The WLClient class represents a set of libraries that works within its framework. These libraries provide a uniform way to send and receive data, invoke procedures, log activity, and authenticate.
    /// It also include a service that enables you to send platform-specific native push notifications.
	/// </summary>
	/// 

    public class WLClient
    {

        // singleton
        private static WLClient wlClient = null;
        /// <summary>
        /// Created by getPush with the appUserId current at that moment.
        /// </summary>
        private static WLPush wlPush = null;

        internal bool connectInProgress { get; set; }
        /// <summary>
        /// Heartbeat period in seconds, so 420 is 7 minutes. Zero or less disables the heartbeat.
        /// </summary>
        internal static int HEARTBEAT_INTERVAL = 420;
        /// <summary>
        /// A DispatcherTimer belongs to the UI thread that creates it, which is why the listeners
        /// create and stop it through the main view dispatcher.
        /// </summary>
        internal static DispatcherTimer heartBeatTimer = null;

        /// <summary>
        /// msg is assigned after the default handlers are registered, so those registrations must
        /// pass both checks in registerChallengeHandler, whose error branches read msg.
        /// </summary>
        private WLClient()
        {
            challengeHandlerMap = new Dictionary<String, BaseChallengeHandler<JObject>>();
            wlConfig = WLConfig.getWLConfig();
            globalHeaders = new Dictionary<string, string>();
            registerDefaultChallengeHandlers();
            connectInProgress = false;
            msg = WLMessages.getInstance();
        }

        /// <summary>
        /// Creates a singleton of WLClient class.
        /// </summary>
        /// <returns>WLClient singleton.</returns>
        public static WLClient getInstance()
        {
            // Created lazily on the first call.
            if (wlClient == null)
            {
                wlClient = new WLClient();
            }
            return wlClient;
        }

        /// <summary>
        /// A later change to appUserId reaches an existing push object only through
        /// processNotificationSubscriptionState.
        /// </summary>
        public WLPush getPush() {
            if (wlPush == null) {
                wlPush = new WLPush(this.appUserId);
            }
            return wlPush;
        }
	
        private void registerDefaultChallengeHandlers()
        {
            registerChallengeHandler(new AntiXSRFChallengeHandler(WLConsts.ANTI_XSRF_REALM));
            registerChallengeHandler(new RemoteDisableChallengeHandler(WLConsts.REMOTE_DISABLE_REALM));
            registerChallengeHandler(new NoProvisioningChallengeHandler(WLConsts.NO_PROVISIONING_REALM));
            registerChallengeHandler(new AuthenticityChallengeHandler(WLConsts.AUTHENTICITY_REALM));
        }

        /// <summary>
        ///Registers a challenge handler.<BR>
        ///Challenge Handler is implemented by developer, it define the way an Adapter challenge will be handled. 
        /// </summary>
        public void registerChallengeHandler(BaseChallengeHandler<JObject> challengeHandler)
        {
            if ( challengeHandler == null )
            {
                throw new FenmetoException(msg.getMessage("CHALLENGE_HANDLER_NULL_ERROR"));
            }
            String realm = challengeHandler.getRealm();

            if ( realm == null )
            {
                throw new FenmetoException(msg.getMessage("NO_REALM_REGISTER_ERROR"));
            }
       
            // Registering a realm again replaces the earlier handler.
            if ( challengeHandlerMap.ContainsKey(realm) ) 
		    {
			      challengeHandlerMap.Remove(realm);
		    }
            challengeHandlerMap.Add(realm, challengeHandler);

        }
        /**
         * Creates a connection between the Application and the Fenmeto Server.
         * <p>
         * An application must call connect before sending any data to the server.
         * 
         * @param responseListener listener for handling events for the HTTP request. When it receives a successful response, it triggers the ChallengeHandler, the InvokeProcedure and the ReceiveData procedures.
         * 
         */
        public void connect(WLResponseListener responseListener)
        {
            connect(responseListener, null);
        }

        /**
         * Creates a connection between the application and the Fenmeto Server.
         * 
         * @param responseListener user-defined object that listens for the results of connecting between the application and the Fenmeto server. 
         * @param requestOptions parameters for customizing the connection.
         */
        public void connect(WLResponseListener responseListener,
                                        WLRequestOptions requestOptions)
        {

            // appUserId is taken before the in-progress check, so it is updated even when this
            // call then throws.
            if (requestOptions != null)
            {
                this.appUserId = requestOptions.getAppUserId();
            }
            InitRequestListener reqListener = null;
            WLRequest req = null;
            lock (this)
            {
                // The flag is cleared by InitRequestListener after the caller's listener runs, not
                // here. Until then a second connect throws.
                if (connectInProgress)
                {
                    throw new FenmetoException(msg.getMessage("CONNECT_IN_PROGRESS_ERROR"));
                }

               

                // Destroy old session
                  WLCookieManager.clearCookies();
                // Flag that we are in connect
                connectInProgress = true;

                if (requestOptions == null)
                {
                    requestOptions = new WLRequestOptions();
                }

                // The ACTION parameter is set, not added, so options that already hold it, such as
                // options reused from an earlier connect, connect again.
                requestOptions.getParameters()[WLConsts.ACTION] = WLConsts.TEST;
                requestOptions.setResponseListener(responseListener);
                WLAuthorizationManager.getInstance().stopAuthorizationProgress();
                reqListener = new InitRequestListener();

                req = new WLRequest(reqListener, requestOptions, wlConfig);
                req.makeRequest(WLConsts.INIT_REQUEST_PATH);

            }
        }

        /// <summary>
        /// Gets the cookie header data stored locally.
        /// </summary>
        /// <returns>The cookies string.</returns>
        public string getCookies() 
        {

            // Builds the "a=1;b=2" form. Returns an empty string, never null, when no cookie
            // matches the app URL.
            CookieCollection cookies = WLCookieManager.cookieContainer.GetCookies(new System.Uri(WLConfig.getWLConfig().getAppURL()));
            String ret = "";
            foreach (Cookie cookie in cookies)
            {
                ret += cookie.Name + "=" + cookie.Value + ";";
               
            }
            ret = ret.TrimEnd(';');
            return ret;

        }

        /// <summary>
        /// Log usage statistics on the server 
        /// </summary>
        /// <param name="activityType"> type of activity to log</param>
        public void logActivity(string activityType)
        {
            if (activityType == null)
            {
                throw new FenmetoException(msg.getMessage("ACTIVITY_NULL_ERROR"));
            }
            WLRequestOptions requestOptions = new WLRequestOptions();
            requestOptions.addParameter(WLConsts.ACTIVITY, activityType);

            LogActivityListener reqListener = new LogActivityListener();
            WLRequest req = new WLRequest(reqListener, requestOptions, wlConfig);
            req.makeRequest(WLConsts.LOG_ACTIVITY_REQUEST_PATH);
        }
        /// <summary> 
        /// Invoke an Adapter procedure.
        ///  </summary>
	    /// <param name="invocationData">Represents the name of the  adapter and the name of the procedure to be invoked.</param>

        public void invokeProcedure( WLProcedureInvocationData invocationData,
                            WLResponseListener responseListener,
                            WLRequestOptions requestOptions)
        {
            // The listener is required because InvokeProcedureRequestListener calls it without a
            // null check.
            if (responseListener == null)
            {
                throw new FenmetoException(msg.getMessage("INVOKE_PROCEDURE_RUN_ERROR"));
            }

            if (requestOptions == null)
            {
                requestOptions = new WLRequestOptions();
            }
            requestOptions.setResponseListener(responseListener);
            // Parameters are added with Dictionary.Add, so reusing an options object for a second
            // invocation throws on the first repeated name.
            requestOptions.addParameters(invocationData.getInvocationDataMap());

            InvokeProcedureRequestListener reqListener = new InvokeProcedureRequestListener();
            WLRequest req = new WLRequest(reqListener, requestOptions, getConfig());
            req.makeRequest(WLConsts.INVOKE_PROCEDURE_REQUEST_PATH);

        }

	/// <summary>
     /// Logout from the given realm (typically: the security test that was previously obtained)
	  /// A developer may use this API to provide a logout functionality to the application. 
     /// This clears all the security cookies forcing the adapter to ask for the credentials from the user. 
	 /// 
     /// </summary>
     /// <param Name="realmName">A realm to logout from. Usually this will be the 
     /// security test that was used to access the resource.</param>
     /// <param Name="listener">WLRequestListener</param>

        public void logout(string realmName, WLRequestListener listener)
        {
            // Both arguments are required. The realm is sent with a "-" prefix.
            if (realmName == null || listener == null)
            {
                throw new ArgumentException(WLConsts.LOGOUT_RUN_ERROR);
            }
     
            WLAuthorizationManager.getInstance().invokeAuthorizationForLogout (
							"-" + realmName, listener, null);
        }

        
        /// <summary>
        /// Sets the frequency of the heartbeat.
        /// </summary>
        /// <param name="value">The frequency in seconds.</param>
        public void setHeartBeatInterval(int value)
        {
            // Zero or less stops an existing timer and does not create one. A timer created here
            // belongs to the calling thread, so call this from the UI thread.
            HEARTBEAT_INTERVAL = value;
            if (heartBeatTimer != null)
            {
                heartBeatTimer.Stop();
                if (HEARTBEAT_INTERVAL > 0)
                {
                    heartBeatTimer.Interval = System.TimeSpan.FromSeconds(HEARTBEAT_INTERVAL);
                    heartBeatTimer.Start();
                }
            }
            else if (HEARTBEAT_INTERVAL > 0)
            {
                heartBeatTimer = new DispatcherTimer();

                heartBeatTimer.Interval = System.TimeSpan.FromSeconds(HEARTBEAT_INTERVAL);

                heartBeatTimer.Tick += WLClient.getInstance().sendHeartBeat;
                heartBeatTimer.Start();
            }
        }

        /// <summary>
        /// Used by challenge handlers. Unlike invokeProcedure, it does not check the listener and
        /// posts to INVOKE_REQUEST_PATH.
        /// </summary>
        internal void sendInvoke(WLProcedureInvocationData invocationData,
                           WLResponseListener responseListener, WLRequestOptions requestOptions)
        {
            if (requestOptions == null)
            {
                requestOptions = new WLRequestOptions();
            }
            requestOptions.setResponseListener(responseListener);
            requestOptions.addParameters(invocationData.getInvocationDataMap());

            InvokeProcedureRequestListener reqListener = new InvokeProcedureRequestListener();
            WLRequest req = new WLRequest(reqListener, requestOptions, wlConfig);
            req.makeRequest(WLConsts.INVOKE_REQUEST_PATH, true);
        }

        internal void sendHeartBeat(object sender, object e)
        {
            // Ticks that arrive while the window is hidden are skipped, not queued.
            if (Window.Current.Visible)
            {
                WLRequest wlRequest = new WLRequest(new HeartBeatListener(), new WLRequestOptions(), WLConfig.getWLConfig());
                wlRequest.makeRequest(WLConsts.HEARTBEAT_REQUEST_PATH);
            }

        }

        public void processNotificationSubscriptionState(JToken nssObject)
        {
            if (wlPush != null)
            {
                wlPush.processNotificationSubscriptionState(nssObject, appUserId);
            }
        }

        public WLChallengeHandler getWLChallengeHandler(String realm)
        {

            // Returns null for a null or unknown realm, and for a registered handler that is not a
            // WLChallengeHandler.
            if (realm == null)
            {
                return null;
            }

            if ( challengeHandlerMap.ContainsKey(realm) )
            {
                if ((challengeHandlerMap[realm] != null) && (challengeHandlerMap[realm] as WLChallengeHandler) != null)
                {
                    return (WLChallengeHandler)challengeHandlerMap[realm];
                }
                else return null;
            }
            else
            {
                return null;
            }
          }

        public WLConfig getConfig()
        {
            return wlConfig;
        }


        public ChallengeHandler getChallengeHandler(WLResponse response)
        {
            // Returns the first ChallengeHandler subclass that claims the response. Dictionary
            // order is unspecified, so only one handler should claim any given response.
            foreach (KeyValuePair<String, BaseChallengeHandler<JObject>> entry in challengeHandlerMap)
            {
                
                if (entry.Value.GetType().GetTypeInfo().IsSubclassOf(typeof(ChallengeHandler)))
                {
                    ChallengeHandler handler = (ChallengeHandler)entry.Value;
                    if (handler.isCustomResponse(response))
                    {
                        return handler;
                    }
                }

            }
            return null;
        }

        public void addGlobalHeadersToHttpClientRequest(HttpClient request)
        {
            foreach (KeyValuePair<String, String> entry in globalHeaders)
            {
                // DefaultRequestHeaders.Add appends to an existing value for the name. The indexer
                // in addGlobalHeadersToRequest replaces it instead.
                request.DefaultRequestHeaders.Add(entry.Key, entry.Value);
                
            }
        }

        private Dictionary<string, BaseChallengeHandler<JObject>> challengeHandlerMap;
        private WLConfig wlConfig;
        private Dictionary<string, string> globalHeaders;
        private WLMessages msg;
        private string appUserId;

        /// <summary>
        /// Returns the global headers in a JSON formatted way.
        /// </summary>
        /// <returns>Result in a JSON format.</returns>
        public string getGlobalHeaders()
        {
            // Returns "{}" when no header is set.
            JObject headersJSON = new JObject();
            foreach (KeyValuePair<String, String> entry in globalHeaders)
            {
                headersJSON.Add(entry.Key, entry.Value);
            }
            return headersJSON.ToString();
        }

        public void addGlobalHeader(string headerKey, string headerValue)
        {
            try
            {
                // An existing value for the same key is replaced. A null key is reported with the
                // literal text HEADER_IS_NULL, not a looked-up message.
                globalHeaders[headerKey] = headerValue;
            }
            catch (ArgumentNullException e)
            {
                throw new FenmetoException("HEADER_IS_NULL", e);
            }
        }

        public void removeGlobalHeader(String headerKey)
        {
            // A null key throws ArgumentNullException from ContainsKey.
            if (globalHeaders.ContainsKey(headerKey))
            {
                globalHeaders.Remove(headerKey);
            }
        }

        /**
         * Add global headers to a connection extension.
         * @param request the HttpWebrequest connection .
         */
        public void addGlobalHeadersToRequest(HttpWebRequest request)
        {
            foreach (KeyValuePair<String, String> entry in globalHeaders)
            {
                // Replaces any header of the same name already on the request.
                request.Headers[entry.Key] = entry.Value;
            }

        }
    }
}
