/*
 * Wraps a failed server response in an exception, so code that catches it can read that response
 * back.
 */
namespace IBM.Fenmeto
{
    using IBM.Fenmeto;

    internal class WLAuthorizationException : System.Exception
    {
        private WLFailResponse response;

        public WLAuthorizationException(WLFailResponse response)
        {
            this.response = response;
        }

        public WLFailResponse getWLFailResponse()
        {
            return response;
        }
    }
}
