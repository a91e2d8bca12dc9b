using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLProcedureInvocationResult.
    /// </summary>
    public class WLProcedureInvocationResult : WLResponse
    {
        /// <summary>
        /// The json result
        /// </summary>
        JObject jsonResult;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="WLProcedureInvocationResult"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public WLProcedureInvocationResult(WLResponse response): base(response)
        {

        }
        #endregion

        /// <summary>
        /// Determines whether this instance is successful.
        /// </summary>
        /// <returns><c>true</c> if this instance is successful, <c>false</c> otherwise.</returns>
        public bool isSuccessful()
        {
            bool retval=false;
            try
            {
                // The key "isSuccessful" lookup returns false when the key or the result is absent.
                // A value that is not boolean throws a conversion error, which is not caught here.
                retval = getResult()?.Value<bool>(WLConsts.JSON_KEY_IS_SUCCESSFUL) ?? false;
            }
            catch (JsonReaderException)
            {
                //The value was not found in the response
            }
            return retval;
        }


        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <returns>JObject[{errors=[message error]}].</returns>
        public JObject getResult()
        {
            if (jsonResult == null)
            {
                // As in the fail response, text without a {...} span has no result.
                int jsonStart = responseText.IndexOf("{");
                int jsonEnd = responseText.LastIndexOf("}") + 1;
                if (jsonStart != -1 && jsonEnd > jsonStart)
                {
                    string jsonString = responseText.Substring(jsonStart, jsonEnd - jsonStart);
                    jsonResult = JObject.Parse(jsonString);
                }
            }
            return jsonResult;
        }

        /// <summary>
        /// To the string.
        /// </summary>
        /// <returns>System.String.</returns>
        public string toString()
        {
            // Shows the cached result, which is null until getResult or isSuccessful has run.
            return "WLProcedureInvocationResult [isSuccessful=" + isSuccessful() + ", result=" + jsonResult + "]";
        }
    }
}
