using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

/**
 * Represents a set of options that the client can pass to the server when sending a request, invoking a procedure, or calling data.
 */
namespace IBM.Fenmeto
{
    /// <summary>
    /// Mutable: request methods add parameters and set the listener on the object passed in, so one
    /// instance serves one request.
    /// </summary>
    public class WLRequestOptions
    {
        private Dictionary<String, String> parameters = new Dictionary<String, String>();
        private WLResponseListener responseListener;
        private WebHeaderCollection headers = new WebHeaderCollection();
        private object invocationContext;
        private bool fromChallenge = false;
        private string appUserId;

        /**
       * Returns the invocation context for the {@link WLResponse} object. You can use this method when you call a procedure. The invocation context is normally an object associated with the request. <BR>
       * For an example, see <i>WLResponse</i>. 
       * 
       * @return The invocation context.
       * 
       * 
       */
        public object getInvocationContext()
        {
            return invocationContext;
        }

        /**
        * Sets an invocation context for the {@link WLResponse} object. You can use this method when you call a procedure. The invocation context is normally an object associated with the request. <BR>
        * For an example, see <i>WLResponse</i>. 
        * 
        * @param invocationContext The invocation context.
        * 
        */
        public void setInvocationContext(object invocationContext)
        {
            this.invocationContext = invocationContext;
        }

        /**
        * Adds an extra parameter. The parameter is added as a query string parameter if the request method is GET, or as a post body parameter if the request method is POST.<BR><BR>
        <i> For an example, see: Working with request options objects</i>
        * @param name of the user defined parameter. 
        * @param value of the user defined parameter. 
        */
        public void addParameter(String name, String value)
        {
            // Dictionary.Add throws ArgumentException for a name already present.
            parameters.Add(name, value);

        }

        /// <summary>
        /// Get the value of an extra parameter. An extra parameter is created using addParameter method
        /// </summary>
        /// <param name="name">name of the parameter</param>
        /// <returns></returns>
        public String getParameter(String name)
        {
            if (parameters == null)
            {
                return "";
            }
            // A name that was never added throws KeyNotFoundException.
            return parameters[name];


        }
	

        /**
            * Returns a collection of any extra parameters.
            * @return A Dictionary collection of the extra parameters. 
            * 
            */
        public Dictionary<String, String> getParameters()
        {
            // Returns the live dictionary, so a caller's changes affect the request.
            return parameters;
        }

        /**
            *  Adds a dictionary arrays with user defined extra parameters
            */
        public void addParameters(Dictionary<String, String> parameters)
        {
            // Stops at the first duplicate name with ArgumentException and keeps the entries added
            // before it.
            foreach (KeyValuePair<String, String> entry in parameters)
            {
                this.parameters.Add(entry.Key, entry.Value);
            }
            
        }

        public WLResponseListener getResponseListener()
        {
            return responseListener;
        }

        
        /// <summary>
        /// Method used to set WLResponseListener object. 
        /// </summary>
        /// <param name="responseListener">The user defined object that listens to the result of invokeProcedure request.</param>
        public void setResponseListener(WLResponseListener responseListener)
        {
            this.responseListener = responseListener;

        }

        /**
          * Method used to set a pair of key and value in the HTTP(S) hearder. You can use this method to set a cookie in the HTTP(S) header. 
          * 
          * @param name of the HTTP(S) header.
          * @param value of the HTTP(S) header.
          */

        public void addHeader(string name, string value)
        {
            // Replaces the value of a header with the same name.
            headers[name] = value;
        }

        /// <summary>
        /// Sets the HTTP Headers
        /// </summary>
        /// <param name="extraHeaders">HTTP(s) header to be set</param>
        public void setHeaders(WebHeaderCollection extraHeaders)
        {
            // Replaces the whole collection and discards headers added earlier with addHeader.
            // Later addHeader calls write into the passed collection.
            headers = extraHeaders;
        }

        /// <summary>
        /// Returns the HTTP Headers.
        /// </summary>
        /// <returns>Returns the name of HTTP(S) headers</returns>
        public WebHeaderCollection getHeaders()
        {
            return headers;

        }

        /// <summary>
        /// A boolean that specifies if the request is sent from challenge handler
        /// </summary>
        /// <returns></returns>
        internal bool isFromChallenge()
        {
            return fromChallenge;
        }

        /// <summary>
        /// A boolean that specifies if the request is sent from challenge handler
        /// </summary>
        /// <param name="flag"></param>
        internal void setFromChallenge(bool flag)
        {
            // Set by submitAdapterAuthentication; false by default.
            fromChallenge = flag;
        }

        public string getAppUserId()
        {
            return appUserId;
        }

        public void setAppUserId(string appUserId)
        {
            // connect copies this value into the client when options are passed.
            this.appUserId = appUserId;
        }

    }
}
