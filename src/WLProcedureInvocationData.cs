using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLProcedureInvocationData.
    /// </summary>
    public class WLProcedureInvocationData
    {
        /// <summary>
        /// The parameters
        /// </summary>
        object[] parameters;
        /// <summary>
        /// The adapter
        /// </summary>
        string adapter;
        /// <summary>
        /// The procedure
        /// </summary>
        string procedure;
        /// <summary>
        /// The compress response
        /// </summary>
        bool compressResponse;

        /// <summary>
        /// Initializes a new instance of the <see cref="WLProcedureInvocationData"/> class.
        /// </summary>
        /// <param name="adapter">The adapter[App7] .</param>
        /// <param name="procedure">The procedure[SubmitFailureProc] .</param>
        public WLProcedureInvocationData(String adapter, String procedure)
        {
            this.adapter = adapter;
            this.procedure = procedure;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WLProcedureInvocationData"/> class.
        /// </summary>
        /// <param name="adapter">The adapter</param>
        /// <param name="procedure">The procedure</param>
        /// <param name="compressResponse">if set to <c>true</c> [Defaulted to false. Determines whether to make the response result compressed.] .</param>
        public WLProcedureInvocationData(String adapter, String procedure, bool compressResponse)
        {
            this.adapter = adapter;
            this.procedure = procedure;
            this.compressResponse = compressResponse;
        }

        /// <summary>
        /// Sets the parameters.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public void setParameters(object[] parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Gets the invocation data map.
        /// </summary>
        /// <returns>Returns a dictionary of the values.</returns>
        public Dictionary<string, string> getInvocationDataMap()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            JArray jsonParams = new JArray();

            if (parameters != null)
            {
                // Each parameter goes in as a JSON element, so the server receives them as a
                // positional JSON array string such as [1,"a"].
                for (int i = 0; i < parameters.Length; i++)
                {
                    try
                    {
                        jsonParams.Add(parameters[i]);
                    }
                    catch (JsonWriterException e)
                    {
                        // Rewraps serializer errors as a plain Exception; only the message is
                        // kept, not the inner exception.
                        throw new Exception(e.Message);
                    }
                }
            }
            map.Add(WLConsts.ADAPTER, adapter);
            map.Add(WLConsts.PROCEDURE, procedure);
            // bool.ToString gives "True" or "False" with a capital letter; the server gets this
            // exact text.
            map.Add(WLConsts.COMPRESS_RESPONSE, compressResponse.ToString());
            // With no parameters set this is still sent, as an empty array "[]".
            map.Add(WLConsts.PARAMETERS, jsonParams.ToString());
            return map;
        }
    }
}
