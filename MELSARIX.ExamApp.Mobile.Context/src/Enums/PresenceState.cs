namespace MELSARIX.ExamApp.Mobile.Context.Enums
{
    /// <summary>
    /// The presence state for oral exam attendees.
    /// </summary>
    public enum PresenceState
    {
        /// <summary>
        /// All attendees are default in state open, unknown presence state.
        /// </summary>
        Open = 0,

        /// <summary>
        /// The attendee was in time and confirmed by the examiners as present.
        /// </summary>
        Present = 1,

        /// <summary>
        /// No Show - This state had be different from absolved, because a No Show has to be
        /// synchronized directly to the document management system. This has to be done for
        /// administration reasons.
        /// </summary>
        NoShow = 5,

        /// <summary>
        /// The attendee was at least for one exam module present and at least one certificate had
        /// been issued.
        /// </summary>
        Anulled = 7,

        /// <summary>
        /// Once one attendee for one exam module had been marked as absolved the Exam state changes
        /// to Expelled. This has to be done to prevent any results publishing else the absolved once.
        /// </summary>
        Expelled = 8,
    }
}
