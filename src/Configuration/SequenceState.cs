namespace Microsoft.Speech.Tools.AppDev.Configuration
{
    /// <summary>
    /// Describes the possible sequence states of an utterance.
    /// </summary>
    public enum SequenceState
    {
        /// <summary>
        /// State not specified (either because the utterance was recognized as a standalone, as opposed
        /// to an utterance sequence, or because the state is not relevant (e.g. an SMS result).
        /// </summary>
        NotInASequence = 0,

        // If an new atrribute is added below, do not forget to update the ALLOWED_SEQUENCE_STATE_VALUES in config.xsd

        /// <summary>
        /// Utterance is the first in a sequence, i.e. the popup test box must be cleared.
        /// </summary>
        FirstInSequence,

        /// <summary>
        /// Utterance is part of a sequence, but not the first.
        /// </summary>
        FollowsPreviousUtterance
    }
}
