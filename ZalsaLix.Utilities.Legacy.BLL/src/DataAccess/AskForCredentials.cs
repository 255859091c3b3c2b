/*
 * Prism event whose subscribers receive an IAdsConnectionWrapper as payload.
 */
using Prism.Events;
using ZalsaLix.Utilities.Legacy.BLL.Interfaces;

namespace ZalsaLix.Utilities.Legacy.BLL.DataAccess
{
    public class AskForCredentials : PubSubEvent<IAdsConnectionWrapper>
    {
    }
}
