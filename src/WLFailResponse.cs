using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLFailResponse.
    /// </summary>
    public class WLFailResponse : WLResponse
    {

        /// <summary>
        /// The error code
        /// </summary>
        protected WLErrorCode errorCode;
        /// <summary>
        /// The error message
        /// </summary>
        protected string errorMsg;
        JObject jsonResponse;

        /// <summary>
        /// Initializes a new instance of the <see cref="WLFailResponse"/> class.
        /// </summary>
        /// <param name="wlResponse">The wl Response.</param>
        public WLFailResponse(WLResponse wlResponse)
            : base(wlResponse)
        {
            // Reads the error from fields the copy constructor already parsed.
            parseErrorFromResponse();
            // A failure keeps its own code and message, which its text may not hold.
            if (wlResponse is WLFailResponse failure)
            {
                this.errorCode = failure.errorCode;
                this.errorMsg = failure.errorMsg;
            }
        }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="WLFailResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        /// <param name="options">The options.</param>
        public WLFailResponse(HttpWebResponse webResponse, WLRequestOptions options)
            : base(webResponse, options)
        {
            this.status = webResponse.StatusCode;
            this.headers = webResponse.Headers;
            this.httpWebResponse = webResponse;
            // The base constructor already read the body; this parses it again and sets the same
            // fields.
            this.responseTextToJSON(this.responseText);
            this.requestOptions = options;
            parseErrorFromResponse();            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WLFailResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        public WLFailResponse(HttpWebResponse webResponse)
            : base(webResponse)
        {
            this.status = webResponse.StatusCode;
            this.headers = webResponse.Headers;
            this.httpWebResponse = webResponse;
            this.responseTextToJSON(this.responseText);
            parseErrorFromResponse();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WLFailResponse"/> class.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="options">The options.</param>
        public WLFailResponse(WLResponse response, WLRequestOptions options)
            : base(response)
        {
            this.status = response.getStatus();
            // This stream is opened but never read; the text comes from the response passed in.
            Stream stream = response.httpWebResponse.GetResponseStream();
            this.responseText = response.getResponseText();
            this.headers = response.httpWebResponse.Headers;
            this.httpWebResponse = response.httpWebResponse;
            this.responseTextToJSON(this.responseText);
            this.requestOptions = options;
            parseErrorFromResponse();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="WLFailResponse"/> class.
        /// </summary>
        /// <param name="webResponse">The web response.</param>
        /// <param name="options">The options.</param>
        /// <param name="responseTxt">The response text.</param>
        public WLFailResponse(HttpWebResponse webResponse, WLRequestOptions options, string responseTxt) : base(webResponse, options, responseTxt)
        { 
            this.status = webResponse.StatusCode;
            this.responseText = responseTxt;
            this.headers = webResponse.Headers;
            this.httpWebResponse = webResponse;
            this.responseTextToJSON(this.responseText);
            this.requestOptions = options;
            parseErrorFromResponse();
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="WLFailResponse"/> class.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="errorMsg">The error MSG.</param>
        /// <param name="requestOptions">The request options.</param>
        public WLFailResponse(WLErrorCode errorCode, string errorMsg, WLRequestOptions requestOptions) : base(HttpStatusCode.InternalServerError, "", requestOptions)
        {
            // The body is empty, so getResponseJSON is null and the code and message come only
            // from these arguments.
            this.setErrorCode(errorCode);
            this.setErrorMsg(errorMsg);
        }
        #endregion

        #region Getters
        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <returns>WLErrorCode.</returns>
        public WLErrorCode getErrorCode() {
            return errorCode;
        }

        /// <summary>
        /// Sets the error code.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public void setErrorCode(WLErrorCode errorCode)
        {
            this.errorCode = errorCode;
        }

        /// <summary>
        /// Returns error msg string
        /// </summary>
        /// <returns>The error message.</returns>
        public string getErrorMsg() {
            // Falls back to the code's description when the server sent no message.
            if (this.errorMsg == null) { //No errorMsg was set, use the code as errorMsg
                return errorCode.getDescription();
            }
            return errorMsg;
        }


        /// <summary>
        /// Sets the error MSG.
        /// </summary>
        /// <param name="errorMsg">The error MSG.</param>
        public void setErrorMsg(string errorMsg) {
            this.errorMsg = errorMsg;
        }

        #endregion

        /// <summary>
        /// Parses the error message from http response.
        /// </summary>
        void parseErrorFromResponse() {
            // Defaults to UNEXPECTED_ERROR. It is replaced only when the JSON has an error-code
            // field.
            this.errorCode = WLErrorCode.UNEXPECTED_ERROR;
            if (getResponseText() != null && getResponseText().Length > 0) {
                try
                {
                    JObject json = getResponseJSON();
                    this.jsonResponse = json;

                    if (json != null && json[WLConsts.JSON_KEY_ERROR_CODE] != null)
                    {
                        // An unknown code string goes through WLErrorCode.valueOf unchecked.
                        this.errorCode = WLErrorCode.valueOf(json.Value<string>(WLConsts.JSON_KEY_ERROR_CODE));
                        this.errorMsg = json.Value<string>(WLConsts.JSON_KEY_ERROR_MSG);
                    }
                }
                catch (JsonReaderException e)
                {
                    this.errorCode = WLErrorCode.UNEXPECTED_ERROR;

                    // Statuses of 500 and above map to UNRESPONSIVE_HOST, and 408 to 499 map to
                    // REQUEST_TIMEOUT. Only a JsonReaderException inside this block reaches this
                    // mapping.
                    if ((int)getStatus() >= 500) { //500 - INTERNAL_SERVER_ERROR; but since WLClient is reaching the server we need to report that the adapter is unresponsive
                        this.errorCode = WLErrorCode.UNRESPONSIVE_HOST;
                    }
                    else if ((int)getStatus() >= 408) { //408 - REQUEST_TIMEOUT
                        this.errorCode = WLErrorCode.REQUEST_TIMEOUT;
                    }

                }
            }

        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>Http message and response code with the failion indicated</returns>
        public override string ToString()
        {
            return base.ToString() + " WLFailResponse [errorMsg=" + errorMsg + ", errorCode=" + errorCode?.toString() + "]";
        }

        /// <summary>
        /// Sets the options.
        /// </summary>
        /// <param name="wlOptions">The wl options.</param>
        public void setOptions(WLRequestOptions wlOptions) {
            this.requestOptions = wlOptions;
        }
    }
}
