/*
 * Payload-free Prism pub/sub event; publishing it simply notifies every subscriber.
 */
using Prism.Events;

namespace MELSARIX.ExamApp.Mobile.Events
{
    public class FinishExamRaisedEvent : PubSubEvent
    {
    }
}
