namespace MELSARIX.ExamApp.Mobile.Context.Enums
{
	/// <summary>
	/// This is the ist of status codes which had to be used on the mobile exam app.
	/// </summary>
	public enum ProtocolState
	{
		/// <summary>
		/// Response state code: Error, something failed internally.
		/// </summary>
		Error = 0,

		/// <summary>
		/// Response state code: Success, operation was processed normally.
		/// </summary>
		Success = 1,

		/// <summary>
		/// Entry how to start in the correct way.
		/// </summary>
		Start = 2,

		/// <summary>
		/// Action for how to continue, so called to drop some fragments from a listening comprehension
		/// recording is some time inthe past. By default the player always jumps back to the sart
		/// position of the last processed fragment. So this action skips to the end position of the last
		/// fragment plus one second.
		/// </summary>
		Continue = 3,

		/// <summary>
		/// Summary, so to say a pause, so if the module was finished but it should be possible to go
		/// back and continue or restart the module.
		/// </summary>
		Pause = 4,

		/// <summary>
		/// The module is finished, it is not possible to continue it, it is also not possible to
		/// restart it. You have to delete all exam data and start the exam new so the attendees come in
		/// again for a new exam.
		/// </summary>
		Stop = 5,

		/// <summary>
		/// Exam module had been deleted, which is necessary if an exam is not synchronized and errors
		/// occure. If unknown errors occure, to restart an exam completely a reset can also be done.
		/// </summary>
		Delete = 6,
	}
}
