namespace MELSARIX.ExamApp.Mobile.Core.Authentication
{
    /// <summary>
    /// The signed-in account and the access token it was given.
    /// </summary>
    public class UserAuthenticationContext
    {
        public string UserPrincipalName { get; set; }

        public string AccessToken { get; set; }
    }
}
