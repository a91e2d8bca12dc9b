/*
 * Collects string and character constants as internal static readonly fields: configuration
 * property keys, HTTP header names and values, request path segments, JSON keys, realm names,
 * protocol field names and message texts. Because they are static readonly rather than const,
 * callers read each value from this class at run time instead of having it copied in at compile
 * time, and every field is initialized before its first use.
 */
using System;







namespace IBM.Fenmeto
{
    class WLConsts
    {
        /// <summary>
        /// A public constructor exists, but every field is static, so an instance exposes nothing
        /// beyond what the class itself does.
        /// </summary>
        public WLConsts() { }

        internal static readonly string PUSH_CHANNEL_NAME = "WLPushChannel";

        internal static readonly string NOTIFICATION_SUBSCRIPTION_STATE = "notificationSubscriptionState";

        internal static readonly string TOKEN_FIELD = "token";

        internal static readonly string SERVER_APPUSERID_FIELD = "userId";

        internal static readonly string SERVER_LOGINUSERID_FIELD = "login_userId";

        internal static readonly string EVENTSOURCES_FIELD = "eventSources";

        internal static readonly string TAGS_FIELD = "tags";

        internal static readonly string ALIAS_FIELD = "alias";

        // WL Client Props Consts
        internal static readonly string WL_CLIENT_PROPS_NAME = "wlclient.properties";

        /// <summary>
        /// These are hyphenated, lowercase names; the camel-case entries from WL_APP_VERSION onward
        /// use a different form and are not interchangeable with them.
        /// </summary>
        internal static readonly string WL_X_VERSION_HEADER = "x-wl-app-version";

        internal static readonly string WL_X_PLATFORM_VERSION = "x-wl-platform-version";

        internal static readonly string WL_APP_VERSION = "wlAppVersion";

        internal static readonly string WL_APP_ID = "wlAppId";

        internal static readonly string WL_SERVER_HOST = "wlServerHost";

        internal static readonly string WL_SERVER_PROTOCOL = "wlServerProtocol";

        internal static readonly string WL_SERVER_PORT = "wlServerPort";

        internal static readonly string WL_SERVER_CONTEXT = "wlServerContext";

        internal static readonly string WL_ENVIRONMENT = "wlEnvironment";

        internal static readonly string WL_PLATFORM_VERSION = "wlPlatformVersion";

        /// <summary>
        /// The field name and its text differ: WL_SERVICE_NAME holds wlMPNSServiceName.
        /// </summary>
        internal static readonly string WL_SERVICE_NAME = "wlMPNSServiceName";

        internal static readonly string WL_LANGUAGE_PREFS = "languagePreferences";

        internal static readonly string WL_IS_HIDE_CLOSE_BUTTON = "isHideCloseButtonOnRemoteDisableDialogue";

        // Publish subscribe Consts
        internal static readonly string UPGRADE_ID = "UPGRADE";

        // http constants

        internal static readonly string HASH = "#";

        /// <summary>
        /// Separators kept as strings suit concatenation, while the char arrays below fit
        /// String.Split and other APIs that take a char array.
        /// </summary>
        internal static readonly string AMPERSAND = "&";

        internal static readonly string EQUALS = "=";

        /// <summary>
        /// This is a single char, not a string, so it fits char-based calls such as Trim or
        /// IndexOf.
        /// </summary>
        internal static readonly char DOUBLEQUOTES = '\"';

        /// <summary>
        /// One-element char arrays for comma, semicolon and equals sign; for example, splitting
        /// a=1;b=2 on SEMICOLON gives a=1 and b=2, and splitting each of those on EQUALSIGN gives
        /// the pairs [a,1] and [b,2].
        /// </summary>
        internal static readonly char[] COMMA = new char[] { ',' };

        internal static readonly char[] SEMICOLON = new char[] { ';' };

        internal static readonly char[] EQUALSIGN = new char[] { '=' };

        internal static readonly String AUTHENTICATION_FAILURE = "WL-Authentication-Failure";

        internal static readonly String REASON = "reason";

        internal static readonly String CHALLENGES = "challenges";

        internal static readonly String COOKIE = "cookie";

        internal static readonly String POST = "POST";

        internal static readonly String GET = "GET";

        /// <summary>
        /// Standard HTTP challenge header name; COMPOSITE_CHALLENGE and the WL-Authentication-*
        /// names are not standard HTTP headers.
        /// </summary>
        internal static readonly String AUTHENTICATE = "WWW-Authenticate";

        internal static readonly String COMPOSITE_CHALLENGE = "WL-Composite-Challenge";

        /// <summary>
        /// Together with XML_HTTP_REQUEST this forms the conventional X-Requested-With:
        /// XMLHttpRequest pair that marks a request as AJAX.
        /// </summary>
        internal static readonly String X_REQUESTED_WITH = "X-Requested-With";

        internal static readonly String XML_HTTP_REQUEST = "XMLHttpRequest";

        internal static readonly String AJAX_REQUEST = "isAjaxRequest";

        /// <summary>
        /// The text is lowercase true; bool.ToString() yields True, so an ordinal comparison
        /// between the two fails.
        /// </summary>
        internal static readonly String TRUE = "true";

        internal static readonly String AUTHORIZATION = "Authorization";

        internal static readonly String AUTHENTICATION_SUCCESS = "WL-Authentication-Success";


        internal static readonly String ACCEPT_LANGUAGE_HEADER = "Accept-Language";

        internal static readonly String USER_AGENT_HEADER = "User-Agent";
        // naming of the packets being sent

        internal static readonly String INIT_REQUEST_PATH = "init";

        /// <summary>
        /// The path segment query is named INVOKE_PROCEDURE, while invoke has its own constant; the
        /// two are distinct paths.
        /// </summary>
        internal static readonly String INVOKE_PROCEDURE_REQUEST_PATH = "query";

        internal static readonly String INVOKE_REQUEST_PATH = "invoke";

        internal static readonly String LOG_ACTIVITY_REQUEST_PATH = "logactivity";

        // Actions for logactivity
        internal static readonly String ACTION = "action";

        internal static readonly String TEST = "test";

        internal static readonly String ACTIVITY = "activity";

        internal static readonly String HEARTBEAT_REQUEST_PATH = "heartbeat";

        internal static readonly String ANTI_XSRF_REALM = "wl_antiXSRFRealm";

        internal static readonly String NO_PROVISIONING_REALM = "wl_deviceNoProvisioningRealm";

        internal static readonly String REMOTE_DISABLE_REALM = "wl_remoteDisableRealm";

        internal static readonly String AUTHENTICITY_REALM = "wl_authenticityRealm";

        internal static readonly String JSON_KEY_ERROR_MSG = "errorMsg";

        internal static readonly String JSON_KEY_ERROR_CODE = "errorCode";



        internal static readonly String ADAPTER = "adapter";

        internal static readonly String PROCEDURE = "procedure";

        internal static readonly String COMPRESS_RESPONSE = "compressResponse";

        /// <summary>
        /// Holds the same text, Content-Encoding, as WL_CONTENT_ENCODING_HDR further down, so the
        /// two fields are equal by value.
        /// </summary>
        internal static readonly String CONTENT_ENCODING = "Content-Encoding";

        internal static readonly String PARAMETERS = "parameters";

        internal static readonly String JSON_KEY_IS_SUCCESSFUL = "isSuccessful";



        internal static readonly String ID = "id";

        internal static readonly String VERSION = "version";

        // naming of headers being sent
        internal static readonly String WL_INSTANCE_ID = "WL-Instance-Id";

        // naming of the elements that make up the protocol
        internal static readonly String NOTIFY_MESSAGE = "NOTIFY";

        internal static readonly String PROTOCOL_MESSAGE_TYPE = "messageType";

        internal static readonly String PROTOCOL_MESSAGE_ID = "messageId";

        internal static readonly String PROTOCOL_MESSAGE = "message";

        internal static readonly String PROTOCOL_DOWNLOAD_LINK = "downloadLink";

        /// <summary>
        /// ACCESS_DENIED and CLOSE_ID are uppercase tokens like NOTIFY_MESSAGE and UPGRADE_ID,
        /// unlike the camel-case protocol field names above them.
        /// </summary>
        internal static readonly String ACCESS_DENIED = "ACCESS_DENIED";

        internal static readonly String CLOSE_ID = "CLOSE";

        /// <summary>
        /// This is fixed message text, not a key; apart from the logout message at the end, it is
        /// the only sentence-style value here.
        /// </summary>
        internal static readonly String PROTOCOL_ERROR_MESSAGE = "Protocol Error - could not parse JSON object";

        // helper constants
        internal static readonly String PUSH_SENDER = "wl.pushSender";

        internal static readonly String WL_GZIP_HDR = "gzip";

        // Put as a request header to ask the response body to be gzipped,
        // and also will be put as a response header in the response of a
        // gzipped response body
        internal static readonly String WL_CONTENT_ENCODING_HDR = "Content-Encoding";


        // Error messages for Logout
        internal static readonly String LOGOUT_RUN_ERROR = "Error during logout, because realmName or listener parameter can't be null";




    }
}
