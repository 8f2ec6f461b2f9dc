/*
 * Prism pub/sub event that carries a single string to its subscribers.
 */
using Prism.Events;

namespace MELSARIX.ExamApp.Mobile.Events
{
    public class LoadingDialogMessageChangeEvent : PubSubEvent<string>
    {
    }
}
