using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace IBM.Fenmeto
{
    /// <summary>
    /// Class AntiXSRFChallengeHandler.  Extends <see cref="WLChallengeHandler" />
    /// </summary>
    public class AntiXSRFChallengeHandler : WLChallengeHandler
    {
        
        /// <summary>
        /// The protocol error message
        /// </summary>
        private static readonly string PROTOCOL_ERROR_MESSAGE = "Application will exit because wrong JSON arrived when processing it from AntiXSRFChallengeHandler with ";
        
        /// <summary>
        /// Initializes a new instance of the <see cref="AntiXSRFChallengeHandler" /> class.
        /// </summary>
        /// <param name="realm">The realm.</param>
        public AntiXSRFChallengeHandler(String realm) : base(realm) 
        {
           
        }


        /// <summary>
        /// Handles the success.
        /// </summary>
        /// <param name="identity">The identity.</param>
        public override void handleSuccess(JObject identity)
        {

        }

        /// <summary>
        /// Handles the failure.
        /// </summary>
        /// <param name="error">The error.</param>
        public override void handleFailure(JObject error)
        {
        
        }
        /// <summary>
        /// Handles the challenge.
        /// </summary>
        /// <param name="challenge">The challenge.</param>
        public override void handleChallenge(JObject challenge)
        {
            string antiXSRFCookie;

            try
            {
                // The instance id from the challenge is added as a global header so every later
                // request carries it.
                antiXSRFCookie = challenge.Value<string>(WLConsts.WL_INSTANCE_ID);
            }
            catch (JsonReaderException e)
            {
                throw new FenmetoException(AntiXSRFChallengeHandler.PROTOCOL_ERROR_MESSAGE );
            }

            // A missing key gives null here, and the header is still added.
            WLClient.getInstance().addGlobalHeader(
                    WLConsts.WL_INSTANCE_ID, antiXSRFCookie);

            //Notify that a challenge answer is not required.
            this.submitChallengeAnswer(null);
        }
    }
}
