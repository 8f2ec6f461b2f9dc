/*
 * Prism pub/sub event without data; it works purely as a signal.
 */
using Prism.Events;

namespace MELSARIX.ExamApp.Mobile.Events
{
    public class ResyncExamRaisedEvent : PubSubEvent
    {
    }
}
