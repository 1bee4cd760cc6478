/*
 * Contract for handing an action node to a device driver. WorkflowDispatch returns -1 when queuing
 * fails.
 */
using Bridedex.iWCS.Model;

namespace Bridedex.iWCS.Interface
{
    /// <summary>
    /// 调度逻辑接口：流程动作移交设备驱动，0为已移交
    /// </summary>
    public interface IProtocolAnalysis
    {
        int workflowToDeviceDriver(TN_I_TASK_DTL_ACTION action);
    }
}
