using System;

namespace MELSARIX.ExamApp.Mobile.Core.Synchronization
{
    /// <summary>
    /// The web API answered with a status other than 200 OK.
    /// </summary>
    public class StatusNotOkException : Exception
    {
        public StatusNotOkException(string message) : base(message)
        {
        }
    }
}
