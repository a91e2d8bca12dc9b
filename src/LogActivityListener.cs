/// <summary>
/// provides ability to log user's activity on the client and include the activity details in the log file on the server.
/// 
/// </summary>
/// 
/// <seealso cref="WLClient#logActivity()"/>
namespace IBM.Fenmeto
{
    /// <summary>
    /// Both outcomes are only written to the local log. logActivity gives its caller no result.
    /// </summary>
    class LogActivityListener : WLRequestListener
    {
        /// <summary>
        /// Method intercepts the failure when the log activity request fails
        /// </summary>
        /// <param name="failResponse"></param>
        public void onFailure(WLFailResponse failResponse)
        {
            WLUtils.LOG(WLMessages.getInstance().getMessage("LOG_ACTIVITY_FAIL") + failResponse.getErrorMsg());
	
        }

        /// <summary>
        /// When the request is successful
        /// </summary>
        /// <param name="response"></param>
        public void onSuccess(WLResponse response)
        {
            WLUtils.LOG(WLMessages.getInstance().getMessage("LOG_ACTIVITY_SUCCESS") + response.ToString());
	
        }
    }
}
