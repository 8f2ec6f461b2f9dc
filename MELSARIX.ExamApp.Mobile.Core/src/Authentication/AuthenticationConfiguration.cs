using System;

namespace MELSARIX.ExamApp.Mobile.Core.Authentication
{
    /// <summary>
    /// Where the sign-in service is and which client the app signs in as.
    /// </summary>
    public class AuthenticationConfiguration
    {
        public Uri Authority { get; set; }

        public string ClientId { get; set; }
    }
}
