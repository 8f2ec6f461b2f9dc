/*
 * Prism pub/sub event with no payload; subscribers get only the notification.
 */
using Prism.Events;

namespace MELSARIX.ExamApp.Mobile.Events
{
    public class FinishExamCompletedEvent : PubSubEvent
    {
    }
}
