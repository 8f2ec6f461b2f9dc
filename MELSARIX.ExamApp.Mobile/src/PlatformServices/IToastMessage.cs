/*
 * Platform hook that shows a short text message to the user.
 */
namespace MELSARIX.ExamApp.Mobile.PlatformServices
{
    public interface IToastMessage
    {
        void Show(string message);
    }
}
