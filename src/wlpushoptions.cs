/*
 * Holds string name-value pairs that a caller supplies as extra subscription parameters.
 */
#pragma warning disable 1591

namespace IBM.Fenmeto
{
    using System.Collections.Generic;

    /// <summary>
    /// Specify additional device parameters defined by console.
    /// </summary>
    public class WLPushOptions
    {
        public Dictionary<string, string> subscriptionParameters { get; set; }

        public WLPushOptions()
        {
            subscriptionParameters = new Dictionary<string, string>();
        }

        public void AddSubscriptionParameter(string name, string value)
        {
            // Dictionary.Add throws on a name that was already added, so each name can be set only
            // once.
            subscriptionParameters.Add(name, value);
        }

        public string GetSubscriptionParameter(string name)
        {
            // Reading a name that was never added throws KeyNotFoundException instead of returning
            // null.
            return subscriptionParameters[name];
        }
    }
}
