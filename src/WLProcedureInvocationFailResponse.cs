using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLProcedureInvocationFailResponse.
    /// </summary>
    public class WLProcedureInvocationFailResponse : WLFailResponse
    {
        /// <summary>
        /// The jsonish error messages
        /// </summary>
        private static readonly string JSON_KEY_ERROR_MESSAGES = "errors";

        /// <summary>
        /// The json result
        /// </summary>
        JObject jsonResult;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="WLProcedureInvocationFailResponse"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public WLProcedureInvocationFailResponse(WLResponse response): base(response)
        {
            
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WLProcedureInvocationFailResponse" /> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public WLProcedureInvocationFailResponse(WLFailResponse response)
            : base(response)
        {
            // Copies the code and message as already parsed, including one set by hand that the
            // body would not reproduce.
            this.setErrorCode(response.getErrorCode());
            this.setErrorMsg(response.getErrorMsg());
        }

        /// <summary>
        /// Gets the procedure invocation errors.
        /// </summary>
        /// <returns>A list of errors returned.</returns>
        public List<string> getProcedureInvocationErrors()
        {
            List<string> result = new List<string>();
            try
            {
                if (getResult() != null && getResult()[JSON_KEY_ERROR_MESSAGES] is JArray)
                {
                    // Keeps only entries that convert to strings, in order, from the "errors"
                    // array.
                    result = getResult()[JSON_KEY_ERROR_MESSAGES].Values<string>().ToList();
                }
            }
            catch (JsonReaderException)
            {
                //No invocation errors;
            }
            return result;
        }


        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <returns>The result[{errors=[message error]}].</returns>
        public JObject getResult()
        {
            // Parses once and caches. An empty or brace-less body leaves it null, so the parse is
            // retried on each call.
            if (jsonResult == null && responseText != null && responseText.Length > 0)
            {
                int jsonStart = responseText.IndexOf("{");
                int jsonEnd = responseText.LastIndexOf("}") + 1;
                if (jsonStart != -1 && jsonEnd > jsonStart)
                {
                    string json = responseText.Substring(jsonStart, jsonEnd - jsonStart);
                    jsonResult = JObject.Parse(json);
                }
            }
            return jsonResult;
        }

        #endregion

        #region Getters
        /// <summary>
        /// Gets the JSON result.
        /// </summary>
        /// <returns>The JSON result[{errors=[message error]}].</returns>
        public JObject getJSONResult() {
            return this.getResult();
        }
 
        #endregion
    }
}
