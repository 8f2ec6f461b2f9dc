namespace MELSARIX.ExamApp.Mobile.Context.Enums
{
    /// <summary>
    /// Modules of the exam process.
    /// </summary>
    public enum Module
    {
        /// <summary>
        /// No module selectd
        /// </summary>
        None = 0,

        /// <summary>
        /// Listening module
        /// </summary>
        Listening = 1,

        /// <summary>
        /// Reading module
        /// </summary>
        Reading = 2,

        /// <summary>
        /// Writing module
        /// </summary>
        Writing = 3,

        /// <summary>
        /// Oral exam module
        /// </summary>
        Oral = 4,

        /// <summary>
        /// Timer module
        /// </summary>
        Timer = 5,

        /// <summary>
        /// Value exam module
        /// </summary>
        Value = 6,
    }
}
