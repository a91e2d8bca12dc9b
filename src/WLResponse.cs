using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Compressors;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLResponse.
    /// </summary>
    public class WLResponse
    {
        /// <summary>
        /// The status
        /// </summary>
        protected HttpStatusCode status;
        /// <summary>
        /// The request options
        /// </summary>
        protected WLRequestOptions requestOptions;
        /// <summary>
        /// The response text
        /// </summary>
        protected string responseText;
        /// <summary>
        /// The response json
        /// </summary>
        protected JObject responseJSON;
        /// <summary>
        /// The headers
        /// </summary>
        protected WebHeaderCollection headers;
      
        /// <summary>
        /// HTTP response returned to wlClient
        /// </summary>
        internal HttpWebResponse httpWebResponse;

  
        /// <summary>
        ///  oAuth HTTP response headers returned in -win console
        /// </summary>
        protected HttpResponseHeaders oAuthHeaders;

        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="response"></param>
        public WLResponse(WLResponse response)
        {
            this.status = response.status;
            this.requestOptions = response.requestOptions;
            this.responseText = response.responseText;
            this.responseJSON = response.responseJSON;
            this.httpWebResponse = response.httpWebResponse;
            this.headers = response.headers;
            this.oAuthHeaders = response.oAuthHeaders;
        }
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="responseText">The response text.</param>
        public WLResponse(HttpResponseMessage response, string responseText)
        {
            this.status = response.StatusCode;
            this.responseText = responseText;
            this.oAuthHeaders = response.Headers;
            // Fills responseJSON from any {...} span in the text. Text with no braces leaves
            // responseJSON null rather than throwing.
            this.responseTextToJSON(this.responseText);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        /// <param name="options">The options.</param>
        public WLResponse(HttpResponseMessage webResponse, WLRequestOptions options)
        {
            this.status = webResponse.StatusCode;
            // Keeps the HttpClient headers separately; getHeaderValue reads only the
            // WebHeaderCollection, so use getoAuthHeaderValue for these.
            this.oAuthHeaders = webResponse.Headers;
            this.requestOptions = options;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        /// <param name="responseText">The response text.</param>
        /// <param name="options">The options.</param>
        public WLResponse(HttpResponseMessage webResponse, string responseText, WLRequestOptions options)
        {
            this.status = webResponse.StatusCode;
            this.responseText = responseText;
            this.oAuthHeaders = webResponse.Headers;
            this.responseTextToJSON(this.responseText);
            this.requestOptions = options;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="responseText">The response text.</param>
        /// <param name="requestOptions">The request options.</param>
        public WLResponse(HttpStatusCode status, string responseText, WLRequestOptions requestOptions)
        {
            // Does not parse the text, so getResponseJSON returns null for responses built this
            // way.
            this.status = status;
            this.requestOptions = requestOptions;
            this.responseText = responseText;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        public WLResponse(HttpWebResponse webResponse)
        {
            this.status = webResponse.StatusCode;
            Stream stream = webResponse.GetResponseStream();
            //When the Response was compressed with gzip decompress
            if (webResponse.Headers[WLConsts.WL_CONTENT_ENCODING_HDR] != null && webResponse.Headers[WLConsts.WL_CONTENT_ENCODING_HDR].ToLower().Equals(WLConsts.WL_GZIP_HDR))
            {
                Stream gzipStream = new GZipStream(stream, CompressionMode.Decompress);
                this.responseText = new StreamReader(gzipStream).ReadToEnd();
                gzipStream.Dispose();

            }
            else
            {
                this.responseText = new StreamReader(stream).ReadToEnd();
            }

            // Disposing the GZip wrapper may already close the inner stream; a second Dispose is
            // harmless.
            stream.Dispose();
            this.headers = webResponse.Headers;
            this.httpWebResponse = webResponse;
            this.responseTextToJSON(this.responseText);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        /// <param name="options">The options.</param>
        public WLResponse(HttpWebResponse webResponse, WLRequestOptions options)
        {
            this.status = webResponse.StatusCode;
            Stream stream = webResponse.GetResponseStream();
            // Unlike the single-argument constructor, this one never decompresses gzip bodies.
            this.responseText = new StreamReader(stream).ReadToEnd();
            this.headers = webResponse.Headers;
            this.httpWebResponse = webResponse;
            this.responseTextToJSON(this.responseText);
            this.requestOptions = options;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        /// <param name="options">The options.</param>
        /// <param name="responseTxt">The response text.</param>
        public WLResponse(HttpWebResponse webResponse, WLRequestOptions options, string responseTxt)
        {
            this.status = webResponse.StatusCode;
            this.responseText = responseTxt;
            this.headers = webResponse.Headers;
            this.httpWebResponse = webResponse;
            this.responseTextToJSON(this.responseText);
            this.requestOptions = options;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="responseText">The response text.</param>
        /// <param name="requestOptions">The request options.</param>
        /// <param name="headers">The headers.</param>
        public WLResponse(HttpStatusCode status, string responseText, WLRequestOptions requestOptions, WebHeaderCollection headers)
        {
            this.status = status;
            this.requestOptions = requestOptions;
            this.responseText = responseText;
            this.headers = headers;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WLResponse"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="responseText">The response text.</param>
        /// <param name="responseJSON">The response json.</param>
        /// <param name="requestOptions">The request options.</param>
        public WLResponse(HttpStatusCode status, string responseText, JObject responseJSON, WLRequestOptions requestOptions)
        {
            this.status = status;
            this.requestOptions = requestOptions;
            this.responseText = responseText;
            this.responseJSON = responseJSON;
        }

        #endregion

        #region Getters

        /// <summary>
        /// /// Gets the status.
        /// </summary>
        /// <returns>The status</returns>
        public HttpStatusCode getStatus() {
            return this.status;
        }
    


        /// <summary>
        /// Gets the response text.
        /// </summary>
        /// <returns>The response text[{username=test, pwd=test, appId=tryMe}].</returns>
        public string getResponseText() {
            return responseText;
        }

        /// <summary>
        /// Gets the invocation context.
        /// </summary>
        /// <returns>The invocation context.</returns>
        public Object getInvocationContext() {
            // Throws if the response was built without request options.
            return this.requestOptions.getInvocationContext();
        }

        /// <summary>
        /// Sets the invocation context.
        /// </summary>
        /// <param name="invocationContext">The invocation context.</param>
        public void setInvocationContext(Object invocationContext)
        {
            requestOptions.setInvocationContext(invocationContext);
        }
    


        /// <summary>
        /// Gets the response json.
        /// </summary>
        /// <returns>The response json.</returns>
        public JObject getResponseJSON() {
            return this.responseJSON;
        }

        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <returns>WLRequestOptions.</returns>
        public WLRequestOptions getOptions() {
            return this.requestOptions;
        }

        /// <summary>
        /// Sets the options.
        /// </summary>
        /// <param name="wlOptions">The wl options.</param>
        private void setOptions(WLRequestOptions wlOptions) {
            this.requestOptions = wlOptions;
        }

        /// <summary>
        /// Gets the header value.
        /// </summary>
        /// <param name="headerName">Name of the header.</param>
        /// <returns>Returns the header value or null if the passed header name was not found in the response object.</returns>
        public string getHeaderValue(string headerName)
        {
            if (this.headers != null)
            {
                string[] headerNames = this.headers.AllKeys;
                // Header names are compared without regard to case, as HTTP does.
                bool exists = headerNames.Contains(headerName, StringComparer.OrdinalIgnoreCase);
                if (!exists) {
                    return null;
                }
                return this.headers[headerName];
            }
            return null;
        }

        /// <summary>
        /// Gets the oAuth header value.
        /// </summary>
        /// <param name="headerName">Name of the header.</param>
        /// <returns>System.String.</returns>
        public string getoAuthHeaderValue(string headerName)
        {
            IEnumerable<string> headerList;
            // Throws when oAuthHeaders is null, which happens with constructors that take an
            // HttpWebResponse. Only the first value of a repeated header is returned.
            if (oAuthHeaders.Contains(headerName) && oAuthHeaders.TryGetValues(headerName, out headerList))
            {
                string headerValue = headerList.First<string>();
                return headerValue;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Converts a string response to JSON object.
        /// </summary>
        /// <param name="responseText">The response text.</param>
        protected void responseTextToJSON(string responseText) {
            int jsonStart = responseText.IndexOf('{');
            int jsonEnd = responseText.LastIndexOf('}') + 1;
            // Handles text with no braces or with '}' before '{'; either case leaves responseJSON
            // null.
            if (jsonStart == -1 || jsonEnd <= jsonStart) {
                this.responseJSON = null;
                return;
            }
            string jsonString = responseText.Substring(
                    jsonStart, jsonEnd-jsonStart);
            WLUtils.LOG(jsonString);
            try
            {
                this.responseJSON = JObject.Parse(jsonString);
            }
            catch (Exception ex)
            {
                WLUtils.LOG("Response from IBM MobileFirst Platform server failed because could not read JSON from response with text " + jsonString + " . Error is " + ex.Message);
                this.responseJSON = null;
            
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>The http code, the response content.</returns>
        public override string ToString()
        {
            // A response built without request options shows no invocation context.
            return "WLResponse [invocationContext=" + requestOptions?.getInvocationContext() 
                   + ", responseText=" + responseText + ", responseJSON=" + responseJSON + ", status="+status+"]";
        }
    }
}
