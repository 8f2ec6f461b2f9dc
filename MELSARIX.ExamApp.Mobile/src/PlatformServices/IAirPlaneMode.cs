/*
 * Platform hook that checks airplane mode and opens app settings.
 */
namespace MELSARIX.ExamApp.Mobile.PlatformServices
{
    public interface IAirPlaneMode
    {
        bool IsActivated();
        void OpenAppSettings();
    }
}
