/*
 * Event data for a change in a recognition request's ready state. It adds the new state to the
 * error, cancellation and user-state values carried by the AsyncCompletedEventArgs base class.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Event args for a recognition ready state change.
    /// </summary>
    public class ReadyStateStateEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Recognition ready state.
        /// </summary>
        private RecoRequestReadyState readyState;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="readyState">Ready state of recognition.</param>
        /// <param name="error">Error null if no error.</param>
        /// <param name="cancelled">True if the operation was cancelled.</param>
        /// <param name="userState">User state.</param>
        public ReadyStateStateEventArgs(RecoRequestReadyState readyState, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            // Set only here and exposed read-only, so the state cannot change after the event is
            // raised.
            this.readyState = readyState;
        }

        /// <summary>
        /// Gets the ready state.
        /// </summary>
        public RecoRequestReadyState ReadyState
        {
            get
            {
                return this.readyState;
            }
        }
    }
}
