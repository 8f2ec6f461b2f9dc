/*
 * Prism pub/sub event carrying no payload, used only as a notification.
 */
using Prism.Events;

namespace MELSARIX.ExamApp.Mobile.Events
{
    public class ShareRaisedEvent : PubSubEvent
    {
    }
}
