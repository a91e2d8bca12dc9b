using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
namespace IBM.Fenmeto
{
    /// <summary>
    /// Class BaseChallengeHandler.
    /// </summary>
    /// <typeparam name="T">The type of challenge this object will handle.</typeparam>
    /// <seealso cref="IBM.Fenmeto.WLChallengeHandler" />
    public abstract class BaseChallengeHandler<T>
    {

        /// <summary>
        /// The realm
        /// </summary>
        private string realm;
        /// <summary>
        /// The active request
        /// </summary>
        internal WLRequest activeRequest;
        /// <summary>
        /// The request waiting list
        /// </summary>
        private List<WLRequest> requestWaitingList;

        /// <summary>
        /// Handles the challenge.
        /// </summary>
        /// <param name="challenge">The challenge.</param>
        public abstract void handleChallenge(T challenge);

        /// <summary>
        /// Gets the realm.
        /// </summary>
        /// <returns>System.String.</returns>
        public string getRealm()
        {
            return realm;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseChallengeHandler{T}" /> class.
        /// </summary>
        /// <param name="realm">The realm.</param>
        public BaseChallengeHandler(string realm)
        {
            this.realm = realm;
            this.requestWaitingList = new List<WLRequest>();
        }

        /// <summary>
        /// Starts the handle challenge.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="challenge">The challenge.</param>
        internal void startHandleChallenge(WLRequest request, T challenge)
        {
            // Only one request drives a challenge at a time. Later requests for the same realm are
            // queued until the active one is answered or cleared.
            lock (this)
            {
                if (activeRequest == null)
                {
                    this.activeRequest = request;
                }
                else
                {
                    // A request raised by the challenge flow itself is not queued, so the handler
                    // can still run while another request is active; otherwise it would wait on
                    // itself.
                    if (!request.getOptions().isFromChallenge())
                    {
                        requestWaitingList.Add(request);
                        return;
                    }
                }
            }
            // Called outside the lock so a handler that calls back into this object, such as
            // submitting an answer, does not run while holding it.
            handleChallenge(challenge);
        }

        /// <summary>
        /// Submits the failure.
        /// </summary>
        /// <param name="wlResponse">The wl response.</param>
        protected void submitFailure(WLResponse wlResponse)
        {
            // A failure drops both the active request and every queued one, and each of them
            // fails with the given response.
            List<WLRequest> failed;
            lock (this)
            {
                failed = new List<WLRequest>(requestWaitingList);
                if (activeRequest != null)
                {
                    failed.Insert(0, activeRequest);
                }
                clearChallengeRequests();
            }
            foreach (WLRequest request in failed)
            {
                request.failChallenge(wlResponse);
            }
        }

        /// <summary>
        /// Clears the challenge requests.
        /// </summary>
        private void clearChallengeRequests()
        {
            lock (this)
            {
                activeRequest = null;
                clearWaitingList();
            }
        }

        /// <summary>
        /// Releases the waiting list.
        /// </summary>
        internal void releaseWaitingList()
        {
            lock (this)
            {
                foreach (WLRequest request in (requestWaitingList))
                {
                    // Tells each queued request it no longer waits on this realm before the list
                    // is emptied.
                    request.removeExpectedAnswer(this.realm);
                }
                clearWaitingList();
            }
        }

        /// <summary>
        /// Clears the waiting list.
        /// </summary>
        internal void clearWaitingList()
        {
            lock (this)
            {
                requestWaitingList.Clear();
            }
        }
    }
}
