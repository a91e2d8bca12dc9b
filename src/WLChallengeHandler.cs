using System;
using Newtonsoft.Json.Linq;
namespace IBM.Fenmeto
{
    /// <summary>
    /// Class WLChallengeHandler.  Extends <see cref="BaseChallengeHandler{T}" />
    /// </summary>
    public abstract class WLChallengeHandler : BaseChallengeHandler<JObject>
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="WLChallengeHandler" /> class.
        /// </summary>
        /// <param name="realm">The realm.</param>
        public WLChallengeHandler(String realm) : base(realm)
        {
        }

        /// <summary>
        /// Submits an answer
        /// </summary>
        /// <param name="answer">The answer.</param>
        public void submitChallengeAnswer(Object answer)
        {
            try
            {
                // A null answer means no answer is needed; the request just stops expecting one
                // from this realm.
                if (answer == null)
                {
                    activeRequest.removeExpectedAnswer(getRealm());
                }
                else
                {
                    // Throws if no request is active; the catch below logs it and clears the
                    // active request.
                    activeRequest.submitAnswer(getRealm(), answer);
                }
                this.activeRequest = null;
            }
            catch (Exception ex)
            {
                WLUtils.LOG(ex.Message + " " + ex.StackTrace);
                this.activeRequest = null;
            }
        }

        /// <summary>
        /// Handles the success.
        /// </summary>
        /// <param name="identity">The identity.</param>
        public abstract void handleSuccess(JObject identity);

        /// <summary>
        /// Handles the failure.
        /// </summary>
        /// <param name="error">The error.</param>
        public abstract void handleFailure(JObject error);
    }
}
