/*
 * Hands an action node to the device driver as a queued command. The command copies the task
 * number and action code, carries the whole action serialized to JSON as its text, starts with
 * status 未发送, and is stored through EquipmentCommandEQBLL.
 */
using Bridedex.iWCS.Business;
using Bridedex.iWCS.Interface;
using Bridedex.iWCS.Model;
using Newtonsoft.Json;

namespace Bridedex.iWCS.DeviceDriver
{
    /// <summary>
    /// 流程动作移交设备驱动：写入设备指令队列
    /// </summary>
    public class WorkflowDispatch : IProtocolAnalysis
    {
        private readonly EquipmentCommandEQBLL commandEQBLL = new EquipmentCommandEQBLL();

        public int workflowToDeviceDriver(TN_I_TASK_DTL_ACTION action)
        {
            EquipmentCommandEQ commandEQ = new EquipmentCommandEQ();
            commandEQ.TaskNo = action.CN_S_TASK_NO;
            commandEQ.ActionCode = action.CN_N_ACTION_CODE;
            commandEQ.CommandText = JsonConvert.SerializeObject(action);
            commandEQ.Status = "未发送";
            // Returns 0 when AddCommandEQ reports success, otherwise -1.
            return commandEQBLL.AddCommandEQ(commandEQ) ? 0 : -1;
        }
    }
}
