/*
 * Adapts a WLRequestListener to a WLResponseListener for logout. On success it clears the
 * authorization manager's tokens before forwarding the response.
 */
namespace IBM.Fenmeto
{
    class LogoutListener : WLResponseListener
    {
        private WLAuthorizationManager instance;
        private WLRequestListener listener;

        public LogoutListener(WLAuthorizationManager instance, WLRequestListener listener)
        {
            this.instance = instance;
            this.listener = listener;
        }

        public void onSuccess(WLResponse response)
        {
            // Drop the stored tokens before notifying the caller
            instance.deleteTokens();
            listener.onSuccess(response);
        }

        public void onFailure(WLFailResponse response)
        {
            // Failures are forwarded unchanged and the stored tokens are kept.
            listener.onFailure(response);
        }
    }
}
