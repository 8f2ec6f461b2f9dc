using MELSARIX.ExamApp.Mobile.Core.Authentication;

namespace MELSARIX.ExamApp.Mobile.Core.Environment
{
    /// <summary>
    /// The app's settings, as read from its embedded JSON configuration.
    /// </summary>
    public class EnvironmentSettings
    {
        public AuthenticationConfiguration AuthenticationConfiguration { get; set; }

        public DataAccessConfiguration DataAccessConfiguration { get; set; }
    }
}
