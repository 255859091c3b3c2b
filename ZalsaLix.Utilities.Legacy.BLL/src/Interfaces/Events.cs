/*
 * Three payload-free Prism events, published as bare signals, so subscribers receive no data with
 * the notification.
 */
namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public class NotifyNewTableCollection : Prism.Events.PubSubEvent
    {

    }
}

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public class NotifyDataPathChanged : Prism.Events.PubSubEvent
    {
    }
}

namespace ZalsaLix.Utilities.Legacy.BLL.Interfaces
{
    public class NotifyClearCachedData : Prism.Events.PubSubEvent
    {
    }
}
