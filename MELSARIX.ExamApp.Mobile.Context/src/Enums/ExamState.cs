namespace MELSARIX.ExamApp.Mobile.Context.Enums
{
	/// <summary>
	/// Every Exam has an <see cref="ExamState"/>. There different states represent the process state of the Exam itself.
	/// </summary>
	public enum ExamState
	{
		/// <summary>
		/// Initial state of an Exam which doesn't contain any protocol entries.
		/// </summary>
		Open = 0,

		/// <summary>
		/// If the first protocol entry has been added to the Exam and the exam module has the
		/// state <see cref="ProtocolState.Start"/> the exam state changes to <see cref="WrittenExam"/>.
		/// </summary>
		WrittenExam = 1,

		/// <summary>
		/// If written exam protocol state changes to <see cref="ProtocolState.Pause"/> and oral exam
		/// protocol state changes to <see cref="ProtocolState.Start"/> the exam state changes to
		/// <see cref="OralExam"/>.
		/// </summary>
		OralExam = 2,

		/// <summary>
		/// If oral exam protocol state changes to <see cref="ProtocolState.Stop"/> and value exam
		/// protocol state changes to <see cref="ProtocolState.Start"/> the exam state changes to
		/// <see cref="ValueExam"/>.
		/// </summary>
		ValueExam = 3,

		/// <summary>
		/// Final step of exam process, if module value protol state changes to
		/// <see cref="ProtocolState.Stop"/>. For this state all other modules have to be finished too;
		/// including written exam, oral exam, and value exam.
		/// </summary>
		Finished = 4,

		/// <summary>
		/// The collected exam data has been synchronized from the mobile device to the server. Afterwards
		/// the exam state can be changed to <see cref="NotSynchronized"/> or <see cref="Finished"/>
		/// if changes are made or detected.
		/// </summary>
		Synchronized = 5,

		/// <summary>
		/// If any changes are made on a finished exam which already has been synchronized this state
		/// can be set by the app.
		/// </summary>
		NotSynchronized = 6,
	}
}
