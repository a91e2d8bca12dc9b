using System;
using System.Collections.Generic;
using Windows.ApplicationModel.Resources;
using Windows.Storage;
using Windows.System.UserProfile;
using Windows.UI.Notifications;

namespace IBM.Fenmeto
{
    /**
     * Represents the client SDK configuration of the Fenmeto Server.
     */
    public class WLConfig
    {
        // WLProperties object encapsulates all the read/write methods of the fenmetoclient.properties
        // file.
        private Properties wlProperties = null;

        // WLConfig object.
        private static WLConfig wlConfig = null;

        // Storage reference
        private Windows.Storage.ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

        // Fenmeto messages.
        private WLMessages msg = WLMessages.getInstance();

        /**
         * Load the fenmeto properties file on the creation of the WLConfig.
         */
        private WLConfig()
        {
            // The properties file is read once here; every getter below reads from this single
            // Properties object for the life of the process.
            wlProperties = new Properties(WLConsts.WL_CLIENT_PROPS_NAME);
        }

        /**
         * Static method to return the WLConfig instance.
         */
        public static WLConfig getWLConfig()
        {
            // Lazy creation with no lock, so two threads arriving together can each build an
            // instance and reload the properties file.
            if (wlConfig == null)
            {
                wlConfig = new WLConfig();
            }
            return wlConfig;
        }

        /**
         * Returns the Fenmeto Server's configured protocol.
         * <P/>
         * 
         * @return Protocol of the Fenmeto Server.
         */
        public string getProtocol()
        {
            // A missing key throws rather than returning a default, so getRootURL only reaches its
            // "http" fallback when the value is present but blank.
            if (wlProperties.get(WLConsts.WL_SERVER_PROTOCOL) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_SERVER_PROTOCOL_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_SERVER_PROTOCOL);
        }

        /**
         * Returns the Fenmeto Server Host name.
         * <P/>
         * 
         * @return Host name of the Fenmeto Server.
         */
        public string getHost()
        {
            if (wlProperties.get(WLConsts.WL_SERVER_HOST) == null)
            {
                throw new FenmetoException(msg.getMessage("WLHOST_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_SERVER_HOST);
        }

        /**
         * Returns the Fenmeto Server port number.
         * <P/>
         * 
         * @return Port number of the Fenmeto Server.
         */
        public string getPort()
        {
            if (wlProperties.get(WLConsts.WL_SERVER_PORT) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_SERVER_PORT_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_SERVER_PORT);
        }

        /**
         * Returns the Fenmeto Server's platform version.
         * <P/>
         * 
         * @return Fenmeto platform version.
         */
        public string getPlatformVersion()
        {
            if (wlProperties.get(WLConsts.WL_PLATFORM_VERSION) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_PLATFORMVERSION_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_PLATFORM_VERSION);
        }

        /**
         * Returns the Fenmeto Server's configured context.
         * <P/>
         * 
         * @return Context of the Fenmeto Server.
         */
        public string getContext()
        {
            if (wlProperties.get(WLConsts.WL_SERVER_CONTEXT) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_SERVER_CONTEXT_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_SERVER_CONTEXT);
        }

        /**
         * Returns the Fenmeto Server's configured application id.
         * <P/>
         * 
         * @return Application id of the Fenmeto Server.
         */
        public string getAppId()
        {
            if (wlProperties.get(WLConsts.WL_APP_ID) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_APP_ID_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_APP_ID);
        }

        /**
         * Returns the Fenmeto Server's configured application version.
         * <P/>
         * 
         * @return Application version of the Fenmeto Server.
         */
        public string getApplicationVersion()
        {
            if (wlProperties.get(WLConsts.WL_APP_VERSION) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_APP_VERSION_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_APP_VERSION);
        }

        /**
         * Returns the Fenmeto Server's configured environment.
         * <P/>
         * 
         * @return Environment of the Fenmeto Server.
         */
        public string getEnvironment()
        {
            if (wlProperties.get(WLConsts.WL_ENVIRONMENT) == null)
            {
                throw new FenmetoException(msg.getMessage("WL_ENVIRONMENT_NOT_FOUND"));
            }

            return wlProperties.get(WLConsts.WL_ENVIRONMENT);
        }

        /**
         * Returns the Root URI of the Fenmeto Server.
         * 
         * @return Root URI of the Fenmeto Server.
         */
        public string getRootURL()
        {
            string protocol = string.IsNullOrWhiteSpace(getProtocol()) ? "http" : getProtocol();
            string port = string.IsNullOrEmpty(getPort()) ? "" : ":" + getPort();
            string context = (string.IsNullOrEmpty(getContext()) || getContext().CompareTo("/") == 0) ? "" : getContext();
            // getHost has already thrown by this point if the key is absent, so this branch is
            // reached only if the properties object returns null on a later read.
            if (getHost() == null)
            {
                throw new FenmetoException(msg.getMessage("WLHOST_NOT_FOUND"));
            }
            string rootURL = protocol + "://" + getHost() + port + context;
            // Only one trailing slash is removed, so a context ending in "//" still leaves one
            // slash before "/apps" is appended.
            if (rootURL.EndsWith("/"))
            {
                rootURL = rootURL.Substring(0, rootURL.Length - 1);
            }

            return rootURL;
        }

        /**
         * Returns the App URI.
         * 
         * @return App URI.
         */
        public string getAppURL()
        {
            try
            {

                // Any failure, including the FenmetoException thrown for a missing property, is
                // wrapped in a new FenmetoException around the original.
                return getRootURL() + "/apps/services/api/" + getAppId() + "/" + getEnvironment() + "/";
            }
            catch (Exception e)
            {
                FenmetoException wle = new FenmetoException(e);
                throw wle;
            }
        }

        /**
         * Returns whether the client can hide the close button on the ADAPTER_AUTH_FAILURE dialogue.
         * <P/>
         * 
         * @return <b><em>true</em></b> if hideCloseButtonOnRemoteDisableDialogue is set to true is the client properties file,
         * <b><em>false</em></b> otherwise.
         */
        public bool isHideCloseButtonOnRemoteDisableDialogue()
        {
            // Any value other than "true" in any letter case, or a missing key, means false.
            if (wlProperties.get(WLConsts.WL_IS_HIDE_CLOSE_BUTTON) != null && wlProperties.get(WLConsts.WL_IS_HIDE_CLOSE_BUTTON).Equals("true", StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /**
         * Returns the MPNS Service Name.
         * <P/>
         * 
         * @return MPNS Service Name.
         */
        public string getMPNSServiceName()
        {
            if (wlProperties.get(WLConsts.WL_SERVICE_NAME) == null)
            {
                return null;
            }
            return wlProperties.get(WLConsts.WL_SERVICE_NAME);
        }

        /**
         * Returns preferred language list. 
         * <P/>
         * 
         * @return Language list which contains preferred languages.
         */
        public string[] getLanguagePrefs()
        {
            if (wlProperties.get(WLConsts.WL_LANGUAGE_PREFS) == null)
            {
                return null;
            }

            // need to split preferred languages by comma and trim extra space.
            string str = wlProperties.get(WLConsts.WL_LANGUAGE_PREFS);

            // Split keeps empty entries, so an empty property yields a one-element array holding
            // ""; getGlobalizedMessage treats that case as no preferences. Example: "fr, de-DE"
            // gives ["fr", "de-DE"].
            string[] resultString = str.Split(new Char[] { ',' });

            for (int i = 0; i < resultString.Length; i++)
            {
                resultString[i] = resultString[i].Trim();
            }

            return resultString;
        }

        /**
         * This function reads the stored Fenmeto specific key/value pairs from user preference.
         * 
         * @param prefName The name of the value to retrieve from the preferences
         * @return The stored value, or null if there is none.
         */
        public string readWLPref(string prefName)
        {
            if (localSettings.Values.ContainsKey(prefName))
            {
                // Stored values may be any settings type; ToString turns them into text.
                string prefValue = localSettings.Values[prefName].ToString();
                return prefValue;
            }

            return null;
        }

        /**
         * This function writes the Fenmeto specific key/value pairs to user preference.
         * 
         * @param prefName The name of the value to store in the preferences
         * @param prefValue The value to store.
         */
        public void writeWLPref(string prefName, string prefValue)
        {
            try
            {
                // Replaces the stored value; a null value removes the key.
                localSettings.Values[prefName] = prefValue;
            }
            catch (KeyNotFoundException)
            {
                WLUtils.LOG("Error in writting clientid to Preference");
            }
        }

    }
}
