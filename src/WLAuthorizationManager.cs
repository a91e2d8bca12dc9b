/*
 * Obtains OAuth-style access and ID tokens for a scope, registering the device instance first when
 * no client id is stored. Listeners are queued under a scope string and authorizationInProgress
 * lets one flow run at a time. A signed CSR is posted to clients/instance, then an authorization
 * GET returns a grant code in its Location header, and a signed token POST exchanges that code for
 * tokens. On token success the tokens are saved, each queued scope covered by the granted one is
 * released, and the longest remaining scope is requested next. Failures release listeners by
 * scope, with one re-registration after an unknown-client error.
 */
namespace IBM.Fenmeto
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using Windows.Security.Cryptography;
    using Windows.Security.Cryptography.Core;
    using Windows.Security.ExchangeActiveSyncProvisioning;
    using Windows.Storage;
    using Windows.Storage.Streams;
    using Windows.UI.Popups;

    ///
    /// <summary>
    /// This class should be used to manage security,authentication,and authorization for a client application.
    /// </summary>
    public class WLAuthorizationManager
    {
        /// <summary>
        /// Holds the listener of the latest invokeTokenRequest call; it is assigned there and not
        /// read anywhere in this class.
        /// </summary>
        private WLResponseListener respListener;
        private string clientId;
        /// <summary>
        /// Value sent in the X-WL-Session global header. It is set by addNewSessionGlobalHeader and
        /// replaced with a fresh GUID whenever clearRegistration runs.
        /// </summary>
        private string wlSessionID;
        /// <summary>
        /// In-memory copies of the tokens. The getters fill them lazily from preferences, but only
        /// under the ALWAYS persistence policy.
        /// </summary>
        private string accessToken;
        private string idToken;
        private WLAuthorizationPersistencePolicy persistencePolicy;
        /// <summary>
        /// Lazily created singleton. Creating it resets the static registrationQueue and registers
        /// a session header on WLClient.
        /// </summary>
        private static WLAuthorizationManager instance = null;
        /// <summary>
        /// Listeners that wait for an instance registration. One successful registration answer
        /// succeeds every listener queued at that moment and then empties the list.
        /// </summary>
        public static List<WLResponseListener> registrationQueue;
        /// <summary>
        /// Pending authorization listeners, keyed by the requested scope string. A null scope is
        /// stored under "", and each key holds its own list.
        /// </summary>
        public Dictionary<string, List<WLResponseListener>> authorizationQueue;
        /// <summary>
        /// True from the start of an authorization until the queue is empty or aborted. While it is
        /// set, new requests are only queued.
        /// </summary>
        private bool authorizationInProgress;

        internal static readonly string LOCATION_HEADER = "Location";
        internal static readonly string LOCATION = "location";
        internal static readonly string WL_RESULT = "wl_result";
        internal static readonly string X_WL_AUTHENTICATE_HEADER = "X-WL-Authenticate";
        internal static readonly string AUTHORIZATION_HEADER = "Authorization";
        /// <summary>
        /// Preference key of the registered client id. getClientId reads this preference on every
        /// call, so it decides whether the client counts as registered.
        /// </summary>
        internal static readonly string CLIENT_ID_OAUTH_LABEL = "com.fenmeto.oauth.clientid";
        internal static readonly string OAUTH_PREVENT_REDIRECT = "wl-oauth-prevent-redirect";
        internal static readonly string WL_X_AUTHORIZATION_ID_HEADER = "X-WL-Auth";
        internal static readonly string WL_X_SESSION_ID_HEADER = "X-WL-Session";
        internal static readonly string PROVISIONING_ENTITY_FOR_KEYS = "WLAuthorizationManagerProvisioningEntity";
        internal static readonly string UNKNOWN_CLIENT_ERROR_DESCRIPTION = "Unknown client";
        internal static readonly string UNAUTHORIZED_CLIENT_ERROR = "unauthorized_client";
        internal static readonly string WWW_AUTHENTICATE_HEADER = "WWW-Authenticate";
        internal static readonly string CLIENT_ID_HEADER = "X-WL-ClientId";
        internal static readonly string SIGNED_CLIENT_ID_HEADER = "X-WL-S-ClientId";
        /// <summary>
        /// isAuthorizationRequired matches this text, together with "Bearer", by substring anywhere
        /// in the WWW-Authenticate value.
        /// </summary>
        internal static readonly string REALM_IMF_AUTHENTICATION = "realm=\"imfAuthentication\"";
        internal static readonly string BEARER = "Bearer";
        internal static readonly string OAUTH_ACCESS_TOKEN_LABEL = "com.fenmeto.oauth.accesstoken";
        internal static readonly string OAUTH_ID_TOKEN_LABEL = "com.fenmeto.oauth.idtoken";
        internal static readonly string TOKEN_PERSISTENCE_POLICY = "com.fenmeto.oauth.token.persistence.policy";
        internal static readonly string INSTANCE_REG_PATH = "clients/instance";
        internal static readonly string OAUTH_AUTHORIZATION_PATH = "authorization";
        internal static readonly string OAUTH_TOKEN_PATH = "token";
        internal static readonly string JSON_CERTIFICATE_KEY = "certificate";
        internal static readonly string JSON_CLIENT_ID_KEY = "clientId";
        internal static readonly string JSON_DEVICE_ID_KEY = "deviceId";
        internal static readonly string JSON_OS_KEY = "deviceOs";
        internal static readonly string JSON_ENVIRONMENT_KEY = "environment";
        internal static readonly string JSON_MODEL_KEY = "deviceModel";
        internal static readonly string JSON_APPLICATION_ID_KEY = "applicationId";
        internal static readonly string JSON_APPLICATION_VERSION_KEY = "applicationVersion";
        internal static readonly string JSON_ACCESS_TOKEN_KEY = "access_token";
        internal static readonly string JSON_ID_TOKEN_KEY = "id_token";
        private static readonly string JSON_ERROR_DESCRIPTION_KEY = "error_description";
        private static readonly string JSON_ERROR_KEY = "error";
        internal static readonly string PARAM_CSR_KEY = "CSR";
        internal static readonly string PARAM_RESPONSE_TYPE_KEY = "response_type";
        internal static readonly string PARAM_CODE_VALUE = "code";
        internal static readonly string PARAM_CODE_KEY = "code";
        internal static readonly string PARAM_CLIENT_ID_KEY = "client_id";
        /// <summary>
        /// The same redirect URI is sent in both the authorization request and the token request.
        /// </summary>
        internal static readonly string PARAM_REDIRECT_URI_VALUE = "http://mfpredirecturi";
        internal static readonly string PARAM_REDIRECT_URI_KEY = "redirect_uri";
        internal static readonly string PARAM_AUTHORIZATION_CODE_VALUE = "authorization_code";
        internal static readonly string PARAM_GRANT_TYPE_KEY = "grant_type";

        internal static readonly string PARAM_SCOPE_KEY = "scope";

        ///
        /// <summary>
        ///  Returns the created instance of the WLAuthorizationManager class
        /// </summary>
        /// <returns> The WLAuthorizationManager instance </returns>
        /// 
        public static WLAuthorizationManager getInstance()
        {
            // Creates the manager on first use. Every later call returns the same object and the
            // same queues.
            if (instance == null)
            {
                instance = new WLAuthorizationManager();
            }
            return instance;
        }

        /// <summary>
        /// Only set to false, and only in onAuthFailure, so each manager re-registers automatically
        /// at most once after an unknown-client error.
        /// </summary>
        private bool shouldCallRegistrationAfterUnknownClientError = true;

        /// <summary>
        /// Handles the authorization GET response. It pulls the grant code out of the Location
        /// header and chains into the token request for the same scope.
        /// </summary>
        private class InvokeAuthorizationRequestListener : WLResponseListener
        {
            private string scope; 

            private WLAuthorizationManager instance; 
            public InvokeAuthorizationRequestListener(WLAuthorizationManager instance, string scope) 
            {
                this.instance = instance; 
                this.scope = scope;
            }

            public void onSuccess(WLResponse response)
            {
                try
                {
                    // Location is read through getoAuthHeaderValue. If it is missing, the failure
                    // goes through onAuthFailure, which may trigger re-registration.
                    string location = response.getoAuthHeaderValue(LOCATION);
                    if (location == null) 
                    {
                        this.instance.onAuthFailure(scope, new WLFailResponse(response));
                    }
                    else 
                    {
                        int start = location.IndexOf('=');
                        // The code runs to the first '&', or to the end when it is the last parameter.
                        int end = location.IndexOf('&');
                        int length = (end < 0 ? location.Length : end) - start;
                        string grantCode = location.Substring(start + 1, length - 1);
                        if (grantCode == null)
                        {
                            this.instance.onAuthFailure(scope, new WLFailResponse(response));
                        }
                        else 
                        {
                            WLAuthorizationManager.InvokeTokenRequestListener req = new InvokeTokenRequestListener(this.instance, scope);
                            instance.invokeTokenRequest(grantCode, req);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Parsing errors, such as a Location with no '=', become an
                    // AUTHORIZATION_FAILURE and go through the normal failure path.
                    this.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
                }
            }

            public void onFailure(WLFailResponse response)
            {
                this.instance.onAuthFailure(scope, response);
            }
        }

        /// <summary>
        /// Handles the token POST response for a scope. Success hands the JSON to onTokenSuccess,
        /// and failure goes to onAuthFailure.
        /// </summary>
        private class InvokeTokenRequestListener : WLResponseListener
        {
            private string scope; 

            private WLAuthorizationManager instance; 

            public InvokeTokenRequestListener(WLAuthorizationManager instance, string scope) 
            {
                this.instance = instance; 
                this.scope = scope;
            }

            public void onSuccess(WLResponse response)
            {
                try
                {
                    this.instance.onTokenSuccess(response);
                }
                catch (Exception e)
                {
                    this.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
                }
            }

            public void onFailure(WLFailResponse response)
            {
                this.instance.onAuthFailure(scope, response);
            }
        }

        /// <summary>
        /// Restores the persistence policy saved by setAuthPersistencePolicy, or uses ALWAYS when
        /// none is stored. Enum.Parse throws on a stored name that is not a member of
        /// WLAuthorizationPersistencePolicy.
        /// </summary>
        private WLAuthorizationManager()
        {
            string policy = WLConfig.getWLConfig().readWLPref(TOKEN_PERSISTENCE_POLICY);
            if (policy != null)
            {
                persistencePolicy = (WLAuthorizationPersistencePolicy)Enum.Parse(typeof(WLAuthorizationPersistencePolicy), policy);
            }
            else
            {
                persistencePolicy = WLAuthorizationPersistencePolicy.ALWAYS;
            }

            // registrationQueue is static, so this assignment replaces any list that existed
            // before.
            registrationQueue = new List<WLResponseListener>();
            authorizationQueue = new Dictionary<string, List<WLResponseListener>>();
            authorizationInProgress = false;

            addNewSessionGlobalHeader();
        }

        private string getAccessToken()
        {
            // An in-memory token takes precedence. The stored token is read only while the policy
            // is ALWAYS, so with other policies a token exists only until the process ends.
            if (accessToken == null && (persistencePolicy == WLAuthorizationPersistencePolicy.ALWAYS))
            {
                accessToken = WLConfig.getWLConfig().readWLPref(OAUTH_ACCESS_TOKEN_LABEL);
            }
            return accessToken;
        }

        internal void invokeAuthorizationForLogout(string realm, WLRequestListener listener, WLRequestOptions options)
        {
            // Logout reuses the authorization endpoint with the realm as the scope, and
            // LogoutListener handles the answer. The request is refused when no client id is
            // stored or when another authorization is running; this call itself does not set
            // authorizationInProgress.
            if (!authorizationInProgress && (getClientId() != null))
            {
                WLUtils.LOG("Call authorization endpoint - logout");
                Dictionary<string, object> authorizationParams = getAuthorizationParams(realm);
                
                    
                LogoutListener logoutListener = new LogoutListener(this, listener);
                this.sendRequest(OAUTH_AUTHORIZATION_PATH, authorizationParams, null, "GET", logoutListener);
                
            }
            else
            {
                // The error message names whichever precondition failed, and the client id check
                // is made first.
                string errorMsg = (getClientId() == null) ? "Cannot logout before client is registered." : "Cannout logout while authorization request is in progress";
                listener.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, errorMsg, options));
            }
        }

        public void deleteTokens()
        {
            this.idToken = null;
            this.accessToken = null; 

            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
            // The two local-settings entries are removed only when both exist; if only one is
            // present, both stay.
            if (localSettings.Values[OAUTH_ACCESS_TOKEN_LABEL] != null && localSettings.Values[OAUTH_ID_TOKEN_LABEL] != null)
            {
                localSettings.Values.Remove(OAUTH_ID_TOKEN_LABEL);
                localSettings.Values.Remove(OAUTH_ACCESS_TOKEN_LABEL);
            }
        }

        /// <summary>
        /// Builds the query for the authorization GET: response_type=code, client_id, the fixed
        /// redirect_uri and scope. sendRequest calls ToString on each value, so the client id must
        /// already be stored.
        /// </summary>
        private Dictionary<string, object> getAuthorizationParams(string scope)
        {
            Dictionary<string, object> authorizationParams = new Dictionary<string, object>();
            authorizationParams.Add(PARAM_RESPONSE_TYPE_KEY, PARAM_CODE_VALUE);
            authorizationParams.Add(PARAM_CLIENT_ID_KEY, getClientId());
            authorizationParams.Add(PARAM_REDIRECT_URI_KEY, PARAM_REDIRECT_URI_VALUE);
            authorizationParams.Add(PARAM_SCOPE_KEY, scope);
            return authorizationParams;
        }

        private string getIdToken()
        {
            if (idToken == null && (persistencePolicy == WLAuthorizationPersistencePolicy.ALWAYS))
            {
                idToken = WLConfig.getWLConfig().readWLPref(OAUTH_ID_TOKEN_LABEL);
            }
            return idToken;
        }

        public string getWlSessionId()
        {
            return this.wlSessionID;
        }

        public string getCachedAuthorizationHeader()
        {
            // Example: access token "A1" and ID token "I1" give "Bearer A1 I1". If either token is
            // missing the result is "", and the addCachedAuthorizationHeader overloads test for
            // that value.
            string accessToken = getAccessToken();
            string idToken = getIdToken();
            if (accessToken != null && idToken != null)
            {
                return "Bearer " + accessToken + " " + idToken;
            }
            return "";
        }
        
        public void setAuthPersistencePolicy(WLAuthorizationPersistencePolicy policy)
        {
            // Setting the current policy again does nothing. A change is saved so the constructor
            // restores it.
            if (this.persistencePolicy != policy)
            {
                this.persistencePolicy = policy;
                WLConfig.getWLConfig().writeWLPref(TOKEN_PERSISTENCE_POLICY, policy.ToString());
                if (policy == WLAuthorizationPersistencePolicy.ALWAYS)
                {
                    // Switching to ALWAYS writes the in-memory tokens, which may be null. Any
                    // other policy overwrites the stored tokens with null.
                    persistToken(this.accessToken, this.idToken);
                }
                else
                {
                    clearPersistedToken();
                }
            }
        }

        public WLAuthorizationPersistencePolicy getAuthorizationPersistencePolicy()
        {
            return this.persistencePolicy;
        }

        private void persistToken(string accessToken, string idToken)
        {
            // The ID token is written before the access token. Both go through WLConfig
            // preferences, which getAccessToken and getIdToken read back.
            WLConfig.getWLConfig().writeWLPref(OAUTH_ID_TOKEN_LABEL, idToken);
            WLConfig.getWLConfig().writeWLPref(OAUTH_ACCESS_TOKEN_LABEL, accessToken);
        }

        private void clearPersistedToken()
        {
            this.persistToken(null, null);
        }

        public void obtainAuthorizationHeader(string scope, WLResponseListener listener)
        {
            // A null scope is asked for as the empty scope.
            if (scope == null)
            {
                scope = "";
            }
            // A queued listener is served later, either when a token response grants a scope
            // containing its own or when invokeNextAuthorizationRequest picks its scope.
            if (this.authorizationInProgress)
            {
                this.addToAuthorizationQueue(scope, listener);
                return;
            }

            // The flag is set before any request is sent, so calls made during registration or
            // authorization only queue.
            this.authorizationInProgress = true;

            if (getClientId() != null)
            {
                this.addToAuthorizationQueue(scope, listener);
                this.invokeAuthorizationRequest(scope);
                return;
            }
            // Without a client id, the device registers first. InvokeRegistrationRequestListener
            // then queues the listener and starts authorization.
            invokeInstanceRegistrationRequest(scope, listener);
        }

        private void invokeAuthorizationRequest(string scope)
        {
            // The client id and its signed form become global headers on WLClient, so requests
            // sent after this one carry them as well. A signing failure throws FenmetoException
            // out of this method.
            WLClient.getInstance().addGlobalHeader(CLIENT_ID_HEADER, getClientId());
            WLClient.getInstance().addGlobalHeader(SIGNED_CLIENT_ID_HEADER, getSignedClientId());
            InvokeAuthorizationRequestListener authListener = new InvokeAuthorizationRequestListener(this, scope);
            this.sendRequest(OAUTH_AUTHORIZATION_PATH, getAuthorizationParams(scope), null, "GET", authListener);

        }

        internal string getSignedClientId()
        {
            try
            {
                // The signed payload is the JSON object {"clientId": <stored id>} passed to the
                // cert manager's signCsr.
                JObject issuerAndSubject = new JObject();
                issuerAndSubject.Add(JSON_CLIENT_ID_KEY, getClientId());
                return WLOAuthBaseCertManager.getInstance().signCsr(issuerAndSubject);
            }
            catch (Exception e)
            {
                // Any failure is rethrown as FenmetoException. Its message includes the inner
                // stack trace, not the inner message.
                throw new FenmetoException("Unable to get signed clientId, make sure you have received clientId from server: " + e.StackTrace);
            }
        }

        private void addToAuthorizationQueue(string scope, WLResponseListener listener)
        {
            if (scope == null)
            {
                scope = "";
            }
            List<WLResponseListener> listeners;
            // TryGetValue leaves listeners null for a new scope, and the list is then created and
            // stored before the listener is added.
            authorizationQueue.TryGetValue(scope, out listeners);
            if (listeners == null)
            {
                listeners = new List<WLResponseListener>();
                authorizationQueue.Add(scope, listeners);
            }
            listeners.Add(listener);
        }
            
        public void addCachedAuthorizationHeader(HttpWebRequest request)
        {
            string authHeader = getCachedAuthorizationHeader();
            if (!authHeader.Equals(""))
            {
                request.Headers[AUTHORIZATION_HEADER] = authHeader;
            }
        }

        internal void addCachedAuthorizationHeader(HttpClient request)
        {
            string authHeader = getCachedAuthorizationHeader();
            if (!authHeader.Equals(""))
            {
                // TryAddWithoutValidation adds a value next to any existing one, so the old
                // Authorization value is removed first and the request does not carry two token
                // values.
                request.DefaultRequestHeaders.Remove(AUTHORIZATION_HEADER);
                request.DefaultRequestHeaders.TryAddWithoutValidation(AUTHORIZATION_HEADER, authHeader);
            }
        }

        public bool isAuthorizationRequired(HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            // When the WWW-Authenticate header is missing, the indexer returns null; the check
            // below handles that case.
            string authenticationHeader = response.Headers[WWW_AUTHENTICATE_HEADER];
            // Without a WWW-Authenticate header no authorization is asked for; otherwise its value
            // is checked as the (status, header) overload does.
            if (authenticationHeader == null)
            {
                return false;
            }
            return isAuthorizationRequired(status, authenticationHeader);
        }

        private string getAuthenticationHeaders(HttpWebResponse response)
        {
            return response.Headers[WWW_AUTHENTICATE_HEADER];
        }

        public string getAuthorizationScope(HttpWebResponse response)
        {
            return getAuthorizationScope(getAuthenticationHeaders(response));
        }

        public string getAuthorizationScope(string authHeaderValue)
        {
            string scope = null;

            // Everything after the first "scope=" is kept and all quote marks are removed.
            // Example: Bearer realm="imfAuthentication", scope="a b" gives a b. The result is null
            // when there is no "scope=", and any text after the scope value also stays in the
            // result.
            int scopeBegin = authHeaderValue.IndexOf("scope=");
            if (scopeBegin >= 0)
            {
                scope = authHeaderValue.Substring(scopeBegin + 6);
                scope = scope.Replace("\"", "");
            }

            return scope;
        }

        public bool isAuthorizationRequired(int status, string authenticationHeader)
        {
            // Example: 401 with Bearer realm="imfAuthentication" gives true, 401 with Basic
            // realm="x" gives false, and 500 gives false whatever the header says. The header must
            // not be null.
            if (status == 401 || status == 403)
            {
                if (authenticationHeader.Contains(BEARER) && authenticationHeader.Contains(REALM_IMF_AUTHENTICATION))
                {
                    return true;
                }
            }
            return false;
        }

        private void invokeInstanceRegistrationRequest(string scope, WLResponseListener listener)
        {
            // The wrapper queues the caller's listener under the scope and starts authorization
            // once registration succeeds.
            InvokeRegistrationRequestListener instanceRegListener = new InvokeRegistrationRequestListener(this, scope, listener);
            invokeInstanceRegistrationRequest(instanceRegListener);
        }

        /// <summary>
        /// Returns true when every element of second is in first, with no regard to order or
        /// repeats.
        /// </summary>
        private bool containsAll(List<String> first, List<String> second)
        {
            foreach (var obj in second)
            {
                if(!first.Contains(obj))
                {
                    return false;
                }
            }
            return true;
        }

        private bool isContainedScope(string scope, string container)
        {
            // "".Split(' ') yields [""], which no container without an empty word would hold. The
            // special case makes the empty scope count as covered by any granted scope.
            if (scope.Equals(""))
            {
                return true;
            }

            // Example: "a b" is contained in "b c a", but "a d" is not.
            List<String> first = new List<string>(scope.Split(' '));
            List<String> second = new List<string>(container.Split(' '));
            return containsAll(second, first);
            
        }

        ///
        /// <summary>
        ///  Client instance registration. Passes the client instance id, received from server, to the listener.
        ///  If client already registered, method will trigger immediate callback invocation.
        ///  
        ///  Please note, that 'listener' parameter is expected to be not null, otherwise NULL pointer exception will be thrown  
        ///  
        ///  </summary>
        ///  <param name="listener"> object used as an asynchronous response callback for method
        ///  </param>
        ///  
        public void getclientInstanceIdHeader(WLClientInstanceIdListener listener)
        {
            // A client id that is already stored is reported at once, and no request is sent.
            string clientInstance = getClientId();
            if (clientInstance != null)
            {
                listener.onSuccess(clientInstance);
                return;
            }
            InstanceRegistrationRequestListener instanceRegListener = new InstanceRegistrationRequestListener(this, listener);
            invokeInstanceRegistrationRequest(instanceRegListener);
        }

        public void invokeInstanceRegistrationRequest(WLResponseListener listener)
        {
            // Each call queues its listener under the lock and sends its own registration request.
            // The first successful answer serves every listener queued by then.
            lock (registrationQueue) registrationQueue.Add(listener);
            invokeRegistrationRequest(listener);
        }

        private void invokeRegistrationRequest(WLResponseListener listener)
        {
            try
            {
                // On exception the RegistrationResponseListener failure path runs. It clears
                // registration, aborts queued authorizations and fails every queued registration
                // listener.
                Dictionary<string, object> issuerAndSubject = getInstance().getCSRValue();
                sendRequest(INSTANCE_REG_PATH, issuerAndSubject, null, "POST", new RegistrationResponseListener(this, listener));
            }
            catch (Exception e)
            {
                WLUtils.LOG("invokeInstanceRegistrationRequest Exception " + e.StackTrace);
                new RegistrationResponseListener(this, listener).onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
            }
        }

        public Dictionary<string, object> getCSRValue()
        {
            // The CSR payload describes the device and app: the device UUID, the OS and model
            // (empty string when null), and the app id, version and environment from WLConfig.
            JObject parameterMap = new JObject();
            try
            {
                EasClientDeviceInformation easId = new EasClientDeviceInformation();

                string model = easId.FriendlyName;
                string os = easId.OperatingSystem;

                parameterMap.Add(JSON_DEVICE_ID_KEY, WLDeviceAuthManager.getInstance().getDeviceUUID());
                parameterMap.Add(JSON_OS_KEY, os != null ? os : "");
                parameterMap.Add(JSON_MODEL_KEY, model != null ? model : "");
                parameterMap.Add(JSON_APPLICATION_ID_KEY, WLConfig.getWLConfig().getAppId());
                parameterMap.Add(JSON_APPLICATION_VERSION_KEY, WLConfig.getWLConfig().getApplicationVersion());
                parameterMap.Add(JSON_ENVIRONMENT_KEY, WLConfig.getWLConfig().getEnvironment());

                // The stored key pair is dropped and a new one is made before signing, so each
                // registration signs with a fresh pair. The later signCsr calls in this class go
                // through the same cert manager.
                WLOAuthBaseCertManager.getInstance().clearKeyPairFromSettings();
                WLOAuthBaseCertManager.getInstance().generateKeyPair();

                string signedCsrValue = WLOAuthBaseCertManager.getInstance().signCsr(parameterMap);
                Dictionary<string, object> csrValue = new Dictionary<string, object>();
                // The signed payload is sent as the single CSR form parameter.
                csrValue.Add(PARAM_CSR_KEY, signedCsrValue);
                return csrValue;
            }
            catch (Exception e)
            {
                WLUtils.LOG("invokeInstanceRegistrationRequest Exception " + e.StackTrace);
                // Any failure returns null. sendRequest then throws on iterating null, and
                // invokeRegistrationRequest fails the queued registration listeners.
                return null;
            }
        }

        public void onRegistrationFailure(WLFailResponse response)
        {
            // Clears registration before aborting, so a following obtainAuthorizationHeader has no
            // client id and registers again.
            this.clearRegistration();
            this.abortAuthorization(response);
        }

        private void abortAuthorization(WLFailResponse response)
        {
            // Iterates a snapshot of the keys so that listener callbacks are not running inside an
            // enumeration of the live dictionary.
            foreach (var scope in new List<string>(authorizationQueue.Keys))
            {
                List<WLResponseListener> listeners = authorizationQueue[scope];
                foreach (WLResponseListener lsn in listeners)
                {
                    lsn.onFailure(response);
                }
            }

            // Empties the queue and clears the flag, so the next obtainAuthorizationHeader starts
            // a new flow.
            authorizationQueue.Clear();
            authorizationInProgress = false;
        }

        private void invokeNextAuthorizationRequest()
        {
            // Keeps authorizationInProgress true while work remains and requests one more scope.
            // When the queue is empty it ends the flow.
            if (authorizationQueue.Count != 0)
            {
                
                string nextScope = getNextScopeToObtain();
                invokeAuthorizationRequest(nextScope);
            }
            else
            {
                authorizationInProgress = false;
            }
        }

        private string getNextScopeToObtain()
        {
            
            // Picks the queued key with the most characters; on a tie, the key met first in
            // enumeration is kept. Example: keys "", "a", "a b c" give "a b c". If only "" is
            // queued, "" is returned.
            string nextScope = "";
            foreach (string scope in new List<string>(authorizationQueue.Keys))
            {
                if (scope.Length > nextScope.Length)
                {
                    nextScope = scope;
                }
            }

            return nextScope;
        }

        internal void stopAuthorizationProgress()
        {
            // Clears only the flag. Queued listeners stay where they are.
            this.authorizationInProgress = false;
        }

        private bool isUnknownClientError(WLResponse response)
        {
            // The check succeeds only when the body has error "unauthorized_client" and
            // error_description "Unknown client". A missing key makes GetValue return null,
            // ToString then throws, and the catch returns false.
            JObject jsonObject = response.getResponseJSON();
          
            if (jsonObject != null)
            {
             try
             {
                if (jsonObject.GetValue(JSON_ERROR_KEY).ToString().Equals(UNAUTHORIZED_CLIENT_ERROR) 
                    && jsonObject.GetValue(JSON_ERROR_DESCRIPTION_KEY).ToString().Equals(UNKNOWN_CLIENT_ERROR_DESCRIPTION))
                {
                    
                    return true;
                }
             }
             catch (Exception)
             {
                 return false;
             }
      }
      return false;
        }

        private void onAuthFailure(string scope, WLFailResponse response)
        {
            // The first unknown-client error drops the registration and registers again. Queued
            // listeners stay in the queue, because clearRegistration does not touch
            // authorizationQueue or the flag.
            if (isUnknownClientError(response) && this.shouldCallRegistrationAfterUnknownClientError)
            {
                
                this.shouldCallRegistrationAfterUnknownClientError = false;
                WLUtils.LOG("Client instance registration information is incorrect, attempting to re-register client instance.");
                this.clearRegistration();
                // After the new registration, this listener retries authorization for the same
                // scope. If registration fails, it releases that scope's listeners with the
                // failure.
                OnFailureAuthorizationRequest registrationListener = new OnFailureAuthorizationRequest(this, scope);
                invokeInstanceRegistrationRequest(registrationListener);
            }
            else
            {
                // Replaces the failure with one that carries error_description from the Location
                // query when present, and fails the listeners queued for the scope.
                if (response.getHeaderValue(LOCATION) != null)
                {
                    Dictionary<string, string> parameters = GetParams(response.getHeaderValue(LOCATION));
                    string errDesc;
                    parameters.TryGetValue(JSON_ERROR_DESCRIPTION_KEY, out errDesc);
                    if (errDesc == null)
                    {
                        errDesc = WLErrorCode.AUTHORIZATION_FAILURE.getDescription();
                    }
                    response = new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, errDesc, null);
                }
                // Only the listeners whose scope has the same set of words as the failed scope are
                // failed; after that, the next queued scope is tried.
                releaseAuthorizationQueueOnFailure(scope, response);
            }

        }

        Dictionary<string, string> GetParams(string uri)
        {
            // Matches "?key=value" and "&key=value" pairs, with the value stopping at &, = or #.
            // Keys and values are percent-decoded. Example:
            // "x?error=e&error_description=Bad%20client" gives error=e and error_description="Bad
            // client". A repeated key makes Dictionary.Add throw.
            var matches = System.Text.RegularExpressions.Regex.Matches(uri, @"[\?&](([^&=]+)=([^&=#]*))");
            var dictionary = new Dictionary<string, string>(matches.Count);
            foreach (System.Text.RegularExpressions.Match m in matches)
                dictionary.Add(Uri.UnescapeDataString(m.Groups[2].Value), Uri.UnescapeDataString(m.Groups[3].Value));
            return dictionary;
        }

        public void onRegistrationSuccess(WLResponse response)
        { 
            string responseText = response.getResponseText();
            JObject responseJSON = WLUtils.parseResponseTextToJSON(responseText);
            // The registration response carries the client id as a three-part dot-separated token.
            // The id that is stored comes from the "clientId" field of the middle part. A missing
            // field makes ToString throw, and RegistrationResponseListener catches that.
            string clientId = responseJSON.GetValue("clientId").ToString();
            if (clientId != null)
            {
                string[] jwtParts = clientId.Split('.');
                // Example: "h.p.s" splits into three parts and "p" is decoded. Any other part
                // count stores nothing, so getClientId still returns the earlier stored value.
                if (jwtParts.Length == 3)
                {
                    // DecodeFromBase64String expects standard, padded base64, so a base64url part
                    // is turned back and padded first.
                    string payloadBase64 = Base64.fromUrlSafe(jwtParts[1]);
                    IBuffer unprotectedBytes = CryptographicBuffer.DecodeFromBase64String(payloadBase64);
                    string payloadText = CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotectedBytes);
                    JObject payload = JObject.Parse(payloadText);
                    // Stored through setClientId, so the id is persisted and getClientId, which
                    // reads the preference, sees it.
                    this.setClientId(payload.GetValue("clientId").ToString());
                }
            }
            else
            {
                WLUtils.LOG("onRegistrationFailure Exception ");
        
            }
        }

        public void invokeTokenRequest(string grantCode, WLResponseListener listener)
        {
            try
            {
                this.respListener = listener;
                // The X-WL-Authenticate header carries {"code": grantCode} signed with the
                // registration key pair, next to the usual token form parameters.
                JObject issuerAndSubject = new JObject();
                issuerAndSubject.Add(PARAM_CODE_KEY, grantCode);

                Dictionary<string, object> tokenParams = new Dictionary<string, object>();
                tokenParams.Add(PARAM_CODE_KEY, grantCode);
                tokenParams.Add(PARAM_CLIENT_ID_KEY, getClientId());
                // Standard authorization-code grant: code, client_id,
                // grant_type=authorization_code and the same redirect_uri used in the
                // authorization request.
                tokenParams.Add(PARAM_GRANT_TYPE_KEY, PARAM_AUTHORIZATION_CODE_VALUE);
                tokenParams.Add(PARAM_REDIRECT_URI_KEY, PARAM_REDIRECT_URI_VALUE);

                string signedCsr = WLOAuthBaseCertManager.getInstance().signCsr(issuerAndSubject);

                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add(X_WL_AUTHENTICATE_HEADER, signedCsr);

                this.sendRequest(OAUTH_TOKEN_PATH, tokenParams, headers, "POST", listener);
            }
            catch (Exception e)
            {
                WLUtils.LOG("invokeTokenRequest Exception " + e.StackTrace);
                // Signing or request-building failures reach the listener as
                // AUTHORIZATION_FAILURE, and no request is sent.
                listener.onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
            }
        }

        private void onTokenSuccess(WLResponse response)
        {
            // Locks this manager object, so two token responses handled on different threads save
            // tokens and release the queue one after the other.
            lock (this)
            {
                JObject tokens = response.getResponseJSON();
                try
                {
                    // A response without access_token fails the queued listeners and ends the
                    // authorization in progress.
                    if (tokens.GetValue(JSON_ACCESS_TOKEN_KEY) != null)
                    {
                        // The ID token may be absent, in which case the cast stores null.
                        // getCachedAuthorizationHeader then returns "" until both tokens exist.
                        this.saveToken((string)tokens.GetValue(JSON_ACCESS_TOKEN_KEY), (string)tokens.GetValue(JSON_ID_TOKEN_KEY));
                        string scope = null;
                        if (tokens["scope"] != null)
                        {
                            scope = (string)tokens.GetValue("scope");
                        }
                        if (scope == null)
                        {
                            scope = "";
                        }
                        // Example: queue {"a":[L1], "a b":[L2], "c":[L3]} with a granted scope of
                        // "a b" succeeds L1 and L2, and "c" is requested next. A granted scope of
                        // "" releases only listeners queued under "".
                        releaseAuthorizationQueueOnSuccess(scope, response);
                    }
                    else
                    {
                        abortAuthorization(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, null, null));
                    }
                }
                catch (Exception e)
                {
                    WLUtils.LOG("onTokenSuccess Exception " + e.StackTrace);
                    abortAuthorization(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
                }
            }
        }

        private void saveToken(string accessToken, string idToken)
        {
            // The in-memory tokens are always replaced. Storage is written only under ALWAYS, so
            // clearRegistration with ALWAYS also overwrites the stored tokens with null.
            this.accessToken = accessToken;
            this.idToken = idToken;
            if (persistencePolicy == WLAuthorizationPersistencePolicy.ALWAYS)
            {
                persistToken(accessToken, idToken);
            }
        }

        private void releaseAuthorizationQueueOnSuccess(string scope, WLResponse response)
        {
            // Works on a copy of the keys, so released scopes can be removed from the dictionary
            // inside the loop.
            List<string> keys = new List<string>(authorizationQueue.Keys);
            foreach (string currentScope in keys)
            {
                if (isContainedScope(currentScope, scope))
                
                {

                    List<WLResponseListener> listeners = authorizationQueue[currentScope];
                    foreach (WLResponseListener lsn in listeners)
                    {
                        lsn.onSuccess(response);
                    }
                    authorizationQueue.Remove(currentScope);
                }
            }
            // Called after the release, so the next flow starts only once the covered listeners
            // have been answered.
            invokeNextAuthorizationRequest();
        }

        private void releaseAuthorizationQueueOnFailure(string scope, WLFailResponse response)
        {
            
            List<string> keys = new List<string>(authorizationQueue.Keys);
            foreach (string currentScope in keys)
            {
                // Example: a failed scope "b a" fails listeners queued under "a b" but not those
                // under "a" or "a b c".
                if (scopesEqual(currentScope, scope))
                {
                    
                    List<WLResponseListener> listeners = authorizationQueue[currentScope];
                    foreach (WLResponseListener listener in listeners)
                    {
                        listener.onFailure(response);
                    }
                    
                    authorizationQueue.Remove(currentScope);
                }
            }
            this.invokeNextAuthorizationRequest();

        }

        private bool scopesEqual(string scope1, string scope2)
        {
            // Compares the two scopes as sets of words, so order and repeats do not matter: "a b"
            // equals "b a a", and "" equals only "".
            List<String> first = new List<string>(scope1.Split(' '));
            List<String> second = new List<string>(scope2.Split(' '));
            return containsAll(first, second) && containsAll(second, first);
                      
        }

        private void setClientId(string clientId)
        {
            this.clientId = clientId;
            // The field and the preference are both set, but getClientId reads only the
            // preference.
            WLConfig.getWLConfig().writeWLPref(CLIENT_ID_OAUTH_LABEL, clientId);
        }

        public string getClientId()
        {
            return WLConfig.getWLConfig().readWLPref(CLIENT_ID_OAUTH_LABEL);
        }

        private void sendRequest(string path, Dictionary<string, object> parameters, Dictionary<string, string> headers, string method, WLResponseListener responseListener)
        {
            // Every OAuth call goes under "authorization/v1/", for example
            // "authorization/v1/token".
            string oauthPath = "authorization/v1/" + path;
            WLRequestOptions options = new WLRequestOptions();

            // Each parameter value is sent as its ToString() text, so parameters and their values
            // must be non-null.
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                options.addParameter(parameter.Key, parameter.Value.ToString());
            }

            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    options.addHeader(header.Key, header.Value);
                }
            }

            options.setResponseListener(responseListener);

            // Adapts the response listener to the WLRequestListener interface that WLRequest
            // expects.
            WLRequestListener requestListener = new RequestListener(responseListener);

            WLRequest request;
            // Once a client id is stored, a normal WLRequest is used. Before that, or after
            // clearRegistration, the registration request type is used.
            if (getClientId() != null)
            {
                request = new WLRequest(requestListener, options, WLConfig.getWLConfig(), true);
            }
            else
            {
                request = new WLClientInstanceRegistrationRequest(requestListener, options, WLConfig.getWLConfig());
            }

            request.makeRequest(oauthPath, true);
        }

        private JObject getIdTokenJSON()
        {
            JObject json = null;
            // getIdToken is called first so that the idToken field is filled from preferences
            // before it is split.
            if (getIdToken() != null)
            {
                try
                {
                    string[] jwtParts = idToken.Split("\\.".ToCharArray());
                    // The payload is base64url, turned back into padded standard Base64.
                    byte[] decoded = Convert.FromBase64String(Base64.fromUrlSafe(jwtParts[1]));
                    string idtoken = System.Text.Encoding.UTF8.GetString(decoded, 0, decoded.Length);
                    json = JObject.Parse(idtoken);
                }
                catch (Exception e)
                {
                    WLUtils.LOG("getIdTokenJson Exception " + e.Message);
                }
            }
            return json;
        }

        public JObject getUserIdentity()
        {
            JObject userIdentity = null;
            try
            {

                JObject idToken = getIdTokenJSON();
                if (idToken != null)
                {
                    // Returns the "imf.user" claim object. It is null when there is no ID token or
                    // no such claim, or when the claim is not an object, because the cast failure
                    // is caught.
                    userIdentity = (JObject)idToken.GetValue("imf.user");
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("getUserIdentity Exception " + e.StackTrace);
            }
            return userIdentity;

        }

        public JObject getDeviceIdentity()
        {
            JObject deviceIdentity = null;
            try
            {
                JObject idtokenJson = getIdTokenJSON();
                if (idtokenJson != null)
                {
                    // Same lookup as getUserIdentity, for the "imf.device" claim.
                    deviceIdentity = (JObject)idtokenJson.GetValue("imf.device");
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("getDeviceIdentity Exception " + e.StackTrace);
            }
            return deviceIdentity;

        }

        public JObject getAppIdentity()
        {
            JObject appIdentity = null;
            try
            {
                JObject idtokenJson = getIdTokenJSON();
                if (idtokenJson != null)
                {
                    // Same lookup as getUserIdentity, for the "imf.application" claim.
                    appIdentity = (JObject)idtokenJson.GetValue("imf.application");
                }
            }
            catch (Exception e)
            {
                WLUtils.LOG("getAppIdentity Exception " + e.StackTrace);
            }
            return appIdentity;
        }

        public void invokeTokenRequestWithGrantCode(string grantCode, WLResponseListener responseListener)
        {
            // For a grant code obtained outside the queued flow. Success saves the tokens and
            // releases the queue before the caller hears about it, while failure reaches only the
            // caller's listener.
            ListenerInvokeTokenGrantCode invokeListener = new ListenerInvokeTokenGrantCode(this, responseListener);
            invokeTokenRequest(grantCode, invokeListener);
        }
        private void addNewSessionGlobalHeader()
        {

            // WLClient returns its global headers as JSON text. An existing X-WL-Session value is
            // kept so all requests share one session id, and a new GUID is made only when the
            // header is absent.
            if (!WLClient.getInstance().getGlobalHeaders().Contains(WL_X_SESSION_ID_HEADER))
            {
                this.wlSessionID = Guid.NewGuid().ToString();
                WLClient.getInstance().addGlobalHeader(WL_X_SESSION_ID_HEADER, this.wlSessionID);
                
            }
            else
            {
                JObject globalHeaders = Newtonsoft.Json.Linq.JObject.Parse(WLClient.getInstance().getGlobalHeaders());
                this.wlSessionID = (string)globalHeaders.GetValue(WL_X_SESSION_ID_HEADER);
            }
        }

        public void clearRegistration()
        {
            // Tokens are cleared first, and storage is cleared as well under ALWAYS. Then the
            // stored client id is removed, which makes the next sendRequest use a registration
            // request.
            this.saveToken(null, null);
            this.clientId = null;

            WLConfig.getWLConfig().writeWLPref(CLIENT_ID_OAUTH_LABEL, null);
            // The session header is removed before addNewSessionGlobalHeader at the end, which
            // therefore always creates a new GUID.
            WLClient.getInstance().removeGlobalHeader(WL_X_SESSION_ID_HEADER);

            try
            {

                // Clearing the device credentials may fail. The error is only logged, and the rest
                // of the reset still runs.
                WLOAuthBaseCertManager.getInstance().clearDeviceCertCredentials(WLAuthorizationManager.PROVISIONING_ENTITY_FOR_KEYS);
            }
            catch (Exception)
            {
                WLUtils.LOG("Unable to clear registration data from keystore.");
            }

            this.addNewSessionGlobalHeader();
        }

        public void addClientIdHeaderToRequest(HttpWebRequest request)
        {
            string clientId = getClientId();
            // Both the client id and its freshly signed form are added only when a client id is
            // stored.
            if (clientId != null)
            {
                request.Headers[WLAuthorizationManager.CLIENT_ID_HEADER] = clientId;
                request.Headers[WLAuthorizationManager.SIGNED_CLIENT_ID_HEADER] = getSignedClientId();
            }
            string headersAsString = request.Headers.AllKeys.ToString();
            if (!headersAsString.Contains(WLAuthorizationManager.WL_X_SESSION_ID_HEADER))
            {
                request.Headers[WLAuthorizationManager.WL_X_SESSION_ID_HEADER] = wlSessionID;
            }
        }

        /// <summary>
        /// Registration listener used by obtainAuthorizationHeader. It carries the caller's
        /// listener and scope until registration completes.
        /// </summary>
        public class InvokeRegistrationRequestListener : WLResponseListener
        {
            private string scope; 
            private WLResponseListener listener; 
            private WLAuthorizationManager instance;

            public InvokeRegistrationRequestListener(WLAuthorizationManager instance, string scope, WLResponseListener listener) 
            {
                this.instance = instance; 
                this.scope = scope;
                this.listener = listener;
            }

            public void onSuccess(WLResponse response)
            {
                // authorizationInProgress is already true here, so the listener is queued first
                // and then its scope is requested.
                this.instance.addToAuthorizationQueue(scope, listener);
                this.instance.invokeAuthorizationRequest(scope);
            }

            public void onFailure(WLFailResponse response)
            {
                // RegistrationResponseListener has already aborted every queued authorization by
                // the time this runs, so only the waiting caller is told.
                this.listener.onFailure(response);
            }
        }

        /// <summary>
        /// Registration listener for getclientInstanceIdHeader. It reports the client id that
        /// onRegistrationSuccess has just stored.
        /// </summary>
        public class InstanceRegistrationRequestListener : WLResponseListener
        {
            private WLClientInstanceIdListener listener;
            private WLAuthorizationManager instance;

            public InstanceRegistrationRequestListener(WLAuthorizationManager instance, WLClientInstanceIdListener listener) 
            {
                this.instance = instance; 
                this.listener = listener;
            }
            public void onSuccess(WLResponse response)
            {
                this.listener.onSuccess(this.instance.getClientId());
            }

            public void onFailure(WLFailResponse response)
            {
                // The failure is passed to the caller wrapped in a new WLFailResponse.
                listener.onFailure(new WLFailResponse(response));
            }
        }

        /// <summary>
        /// Wraps each registration request. It stores the client id from the answer and then
        /// settles every listener in the static registrationQueue, including its own.
        /// </summary>
        public class RegistrationResponseListener : WLResponseListener
        {
            
            WLAuthorizationManager parent;
            WLResponseListener listener;
            public RegistrationResponseListener(WLAuthorizationManager parent, WLResponseListener listener)
            {
                this.parent = parent;
                this.listener = listener;
            }

            public void onSuccess(WLResponse response)
            {
                lock (this)
                {
                    
                    try
                    {
                        // A failure to store the client id is turned into the failure path below.
                        // The queued listeners are then still given onSuccess.
                        parent.onRegistrationSuccess(response);
                    }
                    catch (Exception e)
                    {
                        onFailure(new WLFailResponse(WLErrorCode.AUTHORIZATION_FAILURE, e.Message, null));
                    }
                    foreach (WLResponseListener listener in registrationQueue)
                    {
                        listener.onSuccess(response);
                    }
                    // Clearing after notifying means that a listener queued during the loop is
                    // removed without being answered.
                    registrationQueue.Clear();
                }
            }

            public void onFailure(WLFailResponse response)
            {
                // Clears registration and fails every queued authorization before failing the
                // registration listeners.
                // The queue is taken under its lock, so a listener that asks for a registration
                // again while these fail is queued for its own answer.
                parent.onRegistrationFailure(response);
                List<WLResponseListener> queued;
                lock (registrationQueue)
                {
                    queued = new List<WLResponseListener>(registrationQueue);
                    registrationQueue.Clear();
                }
                foreach (WLResponseListener listener in queued)
                {
                    listener.onFailure(response);
                }
            }
        }

        /// <summary>
        /// Used after an unknown-client re-registration to resume the authorization that failed.
        /// </summary>
        public class OnFailureAuthorizationRequest : WLResponseListener
        {
            private string scope; 

            private WLAuthorizationManager instance; 
            public OnFailureAuthorizationRequest(WLAuthorizationManager instance, string scope) 
            {
                this.instance = instance; 
                this.scope = scope;
            }

            public void onSuccess(WLResponse response)
            {
                // The scope's listeners were left in authorizationQueue, so a new authorization
                // for the scope serves them.
                this.instance.invokeAuthorizationRequest(scope);
            }

            public void onFailure(WLFailResponse response)
            {
                // On registration failure, abortAuthorization has already emptied the queue. This
                // call therefore finds nothing to fail and ends the flow through
                // invokeNextAuthorizationRequest.
                this.instance.releaseAuthorizationQueueOnFailure(scope, response);
            }
        }

        /// <summary>
        /// Passes the request-level callbacks through to a WLResponseListener without changing
        /// them.
        /// </summary>
        private class RequestListener : WLRequestListener
        {
            private WLResponseListener responseListener;
            public RequestListener(WLResponseListener responseListener)
            {
                this.responseListener = responseListener;
            }

            public void onSuccess(WLResponse response)
            {
                this.responseListener.onSuccess(response);
            }

            public void onFailure(WLFailResponse response)
            {
                this.responseListener.onFailure(response);
            }
        }

        /// <summary>
        /// Lets a caller who supplies a grant code share token handling. Tokens are saved and the
        /// queued listeners are released before the caller's onSuccess runs.
        /// </summary>
        private class ListenerInvokeTokenGrantCode : WLResponseListener
        {
            private WLResponseListener listener;
            private WLAuthorizationManager parent;
            public ListenerInvokeTokenGrantCode(WLAuthorizationManager parent, WLResponseListener listener)
            {
                this.listener = listener; 
                this.parent = parent;
            }

            public void onSuccess(WLResponse response)
            {
                parent.onTokenSuccess(response);
                listener.onSuccess(response);
            }

            public void onFailure(WLFailResponse response)
            {
                this.listener.onFailure(response);
            }
        }
    }
}
