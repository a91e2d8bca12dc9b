/*
 * Receives the outcome of requests sent by ChallengeHandler.submitLoginForm and ignores both
 * success and failure.
 */
namespace IBM.Fenmeto
{
    class CustomHandlerRequestListener : WLRequestListener
    {
        public void onSuccess(WLResponse customResponse)
        {
          
           
        }

        public void onFailure(WLFailResponse customFailResponse)
        {
           
        }
    }
}
