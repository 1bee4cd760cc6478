/*
 * Demo run: seeds one main task, two subtasks and one action node per subtask in MongoDB, then
 * calls AddNewOrder, feeds a single AGV status report to ProtocolAnalysis and requests
 * cancellation. It prints the main task's status after each step. The subtasks and actions are
 * tied to the main task only through CN_S_TASK_NO and CN_N_ORDER.
 */
using System;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;

namespace Bridedex.iWCS.Example
{
    /// <summary>
    /// 示例：一个任务下达AGV、接收AGV状态、取消（先启动 stubs/StandIns）
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            StockInstance.Instance.Initialize();
            ProtocolAnalysis.Instance.Initialize();
            ICallTaskProcessing callTask = new ICallTaskProcessing();

            // The number has one-second resolution, so two runs in the same second reuse a task
            // number and their documents share it.
            string taskNo = "T" + DateTime.Now.ToString("yyyyMMddHHmmss");
            TN_I_TASK_MST task = new TN_I_TASK_MST { CN_S_TASK_NO = taskNo, CN_N_PRIORITY = "1", CN_S_STATUS = "未执行" };
            MongoDBSingleton.Instance.Insert(task);
            // Order 1 gets AGV bits 1→11 and subtask number taskNo_1; order 2 gets 2→12 and
            // taskNo_2.
            for (int order = 1; order <= 2; order++)
            {
                MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL { CN_S_TASK_NO = taskNo, CN_N_ORDER = order, CN_S_SUBTASK_NO = taskNo + "_" + order, CN_N_START_AGV_BIT = order, CN_N_END_AGV_BIT = order + 10, CN_S_STATUS = "未执行" });
                // Action code 0 is TaskFlowAction.NoneAction, and CN_N_ORDER links each action to
                // its subtask.
                MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL_ACTION { CN_S_TASK_NO = taskNo, CN_N_ORDER = order, CN_N_ACTION_CODE = 0, CN_S_PROGRAM_TYPE = "AGV", CN_S_PROGRAM_CODE = "1" });
            }

            Console.WriteLine("AddNewOrder: " + callTask.AddNewOrder(task) + "; status " + callTask.FindTask(taskNo).CN_S_STATUS);

            // The report names subtask taskNo_1, not the main task, with status "1" and forklift
            // "3".
            string report = "{\"TN_S_AGV_TASKNO\":\"" + taskNo + "_1\",\"TN_S_AGV_SUBFLOWNO\":\"1\",\"TN_S_AGV_STATUS\":\"1\",\"ForkliftNo\":\"3\",\"LockNo\":\"\"}";
            ProtocolAnalysis.Instance.AGVReceiveAnalysisAsynEvent(report);
            Console.WriteLine("AGVReceiveAnalysis: handed to the workflow dispatch; status " + callTask.FindTask(taskNo).CN_S_STATUS);

            // Cancellation is keyed by the main task number.
            StatusEntity cancel = ProtocolAnalysis.Instance.AGVCancelTask("{\"TN_S_AGV_TASKNO\":\"" + taskNo + "\"}");
            Console.WriteLine("AGVCancelTask: code " + cancel.code + "; status " + callTask.FindTask(taskNo).CN_S_STATUS);
        }
    }
}
