/*
 * Contract for subscribing an action node to events, returning whether that succeeded.
 */
using Bridedex.iWCS.Model;

namespace Bridedex.iWCS.Interface
{
    /// <summary>
    /// 事件订阅
    /// </summary>
    public interface IEnentListen
    {
        bool EnentSubscribe(TN_I_TASK_DTL_ACTION action);
    }
}
