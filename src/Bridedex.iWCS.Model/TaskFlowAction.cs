/*
 * Action codes stored as ints in CN_N_ACTION_CODE. The values are explicit and sparse, so the
 * numbers, not member order, define them; for example, 7 is TaskCancelReq.
 */
namespace Bridedex.iWCS.Model
{
    /// <summary>
    /// 流程动作编号
    /// </summary>
    public enum TaskFlowAction
    {
        NoneAction = 0,
        TaskExecuting = 1,
        TaskCancelReq = 7,
        LiftFetch = 20,
        LiftArrival = 21,
        TaskPirChanged = 30,
        TaskPirChangedSucceed = 31,
        TaskPirChangedFaile = 32,
        TaskEXComplete = 1022,
        TaskExReportFromAGVRespos = 1023,
        AGVTaskExSucceed = 10221,
        AGVTaskExFaild = 10222
    }
}
