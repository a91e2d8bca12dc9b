using System;
using System.Globalization;
using System.Linq;
using Windows.ApplicationModel.Resources;
using Windows.ApplicationModel.Resources.Core;
using Windows.System.UserProfile;

namespace IBM.Fenmeto
{
    /**
     * Contains Fenmeto messages (both user facing and non-user). <P/> These messages can be used
     * for both translation and non-translation requirements.
     */
    internal class WLMessages
    {
        // Holder for unique instance.
        private static WLMessages instance = null;

        // Hold the resolved language
        private String resolvedLanguage = null;

        /// <summary>
        /// Resource map paths below are built from this assembly name, so it must match the name
        /// the resources are packaged under.
        /// </summary>
        readonly private static String ASSEMBLY_NAME = "fenmeto-windows8";

        readonly private static String NON_USERFACING_FILENAME = ASSEMBLY_NAME + "/NonUserFacing";

        readonly private static String USERFACING_FILENAME = ASSEMBLY_NAME + "/UserFacing";

        // WL Message Resource Bundle.
        private ResourceLoader resources = null;

        /**
         * Private constructor to prevent external instantiation.
         */
        private WLMessages()
        {
            // getMessage reads only the non-user-facing map; user-facing text goes through
            // getMessageForKey.
            resources = new ResourceLoader(NON_USERFACING_FILENAME);
        }

        /**
         * Gets the singleton instance.
         * 
         * @return The singleton instance of the WLMessages class.
         */
        internal static WLMessages getInstance()
        {
            // Lazy creation with no lock, like WLConfig.getWLConfig.
            if (instance == null)
            {
                instance = new WLMessages();
            }
            return instance;
        }

        /**
         * Gets the non-userfacing message of the given key from the resources file
         * 
         * @param key The key of the message to be found in the resource bundle.
         * @return The message corresponding to the key
         */
        internal String getMessage(String key)
        {
            return resources.GetString(key);
        }

        /**
         * Gets the message of the given key from the resources file
         * and for the specified locale
         * 
         * @param key The key of the message to be found in the resource bundle.
         * @param fileSuffix The suffix used in resource files (i.e. based on locale) to find the localized string
         * @return The message corresponding to the key
         */
        private String getMessageForKey(String key, String fileSuffix)
        {
            try
            {
                // English goes through a ResourceLoader on the default context; any other language
                // builds its own ResourceContext so lookup is not bound to the system language
                // list.
                if (!fileSuffix.Equals("en", StringComparison.OrdinalIgnoreCase) && !fileSuffix.Equals("en-us", StringComparison.OrdinalIgnoreCase))
                {
                    ResourceContext resourceContext = new ResourceContext();
                    resourceContext.Languages = new String[] { fileSuffix };
                    ResourceMap resourceMap = ResourceManager.Current.MainResourceMap.GetSubtree(USERFACING_FILENAME);
                    return resourceMap.GetValue(key, resourceContext).ValueAsString;
                }
                else
                {
                    ResourceLoader localResources = new ResourceLoader(USERFACING_FILENAME);
                    return localResources.GetString(key);
                }
            }
            catch (Exception e)
            {
                // Rethrowing the caught variable resets the stack trace; callers depend only on
                // the exception being thrown so they can try the next language.
                throw e;
            }

        }

        /**
         * Returns the globalized message for the given key based on system locale, and the locales defined in the "wl_defaultLanguage" property.
         * @param key key for the desired message
         * @return the message translated to a certain locale
         */
        internal String getGlobalizedMessage(String key)
        {
            // The language that last worked is reused first; if it fails for this key, the whole
            // resolution runs again.
            if (resolvedLanguage != null)
            {
                try
                {
                    return getMessageForKey(key, resolvedLanguage);
                }
                catch (Exception)
                {
                    // resolve the language again.
                }
            }

            String[] languagePrefs = WLConfig.getWLConfig().getLanguagePrefs();
            // Only the first user language is used as the system locale.
            string systemLocale = Windows.System.UserProfile.GlobalizationPreferences.Languages[0];

            CultureInfo ci = null;
            try
            {
                ci = new CultureInfo(systemLocale);
            }
            catch (CultureNotFoundException)
            {
                // Non-standard locale with more than two parts, retry with its first two parts
                string[] localeParts = systemLocale.Split('-');
                // Only locales with more than two parts are retried; for two parts or fewer the
                // invariant culture stands in, so the preferences or English give the message.
                // Example: "zh-Hans-CN" is retried as "zh-Hans".
                if (localeParts.Length > 2) 
                {
                    ci = new CultureInfo(localeParts[0] + "-" + localeParts[1]);
                }
                else
                {
                    ci = CultureInfo.InvariantCulture;
                }
            }

            String locale = ci.ToString();
            String language = ci.TwoLetterISOLanguageName;

            // No wl_defaultLanguage properties 
            if (languagePrefs == null || (languagePrefs[0].Equals("") && languagePrefs.Length == 1))
            {
                // return message using system locale   
                try
                {
                    // resolvedLanguage is set before each attempt, so after a failure it holds the
                    // last language tried, and a final failure leaves it at "en".
                    resolvedLanguage = ci.ToString();
                    return getMessageForKey(key, resolvedLanguage);
                }
                catch (Exception)
                {
                    // try next.
                }

                // return message using two letter ISO language code
                try
                {
                    resolvedLanguage = language;
                    return getMessageForKey(key, resolvedLanguage);
                }
                catch (Exception)
                {
                    // try next.
                }

                // return message using english
                try
                {
                    resolvedLanguage = "en";
                    return getMessageForKey(key, resolvedLanguage);
                }
                catch (Exception)
                {
                    // end of default logic
                }
            }
            else //wl_defaultLanguage definded and valid
            {
                // check the system language being present in the wl_defaultLanguage
                if (languagePrefs.Contains(locale, StringComparer.OrdinalIgnoreCase))
                {
                    // return message using system locale
                    try
                    {
                        resolvedLanguage = ci.ToString(); 
                        return getMessageForKey(key, resolvedLanguage);
                    }
                    catch (Exception)
                    {
                        // try next
                    }
                }

                // see if the two letter ISO language code matches any of the first two letters in the wl_defaultLanguage
                if (languagePrefsHasLanguage(languagePrefs, ci))
                {
                    // return message using two letter ISO language code
                    try
                    {
                        resolvedLanguage = ci.TwoLetterISOLanguageName;
                        return getMessageForKey(key, resolvedLanguage);
                    }
                    catch (Exception)
                    {
                        // try next.
                    }
                }

                // wl_defaultLanguage has more than one element
                // In this case loop thru and try to return the messages
                // in order listed in the wl_defaultLanguage
                for (int i = 0; i < languagePrefs.Length; i++)
                {
                    try
                    {
                        resolvedLanguage = languagePrefs[i];
                        return getMessageForKey(key, resolvedLanguage);
                    }
                    catch (Exception)
                    {
                        //try next.
                        continue;
                    }
                }

                // Didn't find a match in the wl_defaultLanguage, try to end in English again
                try
                {
                    resolvedLanguage = "en";
                    return getMessageForKey(key, resolvedLanguage);
                }
                catch (Exception)
                {
                    // end of default logic
                }
            }

            //empty string means not found. 
            return "";
        }



        /// <summary>
        /// Prefix match on the lowercased two-letter code. Example: "de" matches "de-CH" but also
        /// any entry starting with those letters.
        /// </summary>
        private bool languagePrefsHasLanguage(String[] languagePrefs, CultureInfo locale)
        {
            String language = locale.TwoLetterISOLanguageName.ToLower();
            foreach (String pref in languagePrefs)
            {
                if (pref.ToLower().IndexOf(language) == 0)
                {
                    return true;
                }

            }
            return false;
        }


        /**
         * Gets the translated message of the given key from the resources file and also sends the user defined parameters.
         * 
         * @param key
         *            The key of the message to be found in the resource bundle.
         * @param values
         *            Message arguments.
         * @return The message corresponding to the key.
         */

        internal String getMessage(String key, params String[] values)
        {
            // Placeholders like {0} in the non-user-facing message are filled from values; a
            // placeholder beyond values.Length makes String.Format throw FormatException.
            return String.Format(getMessage(key), values);
        }
    }
}
