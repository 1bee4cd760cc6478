/*
 * Task documents in three levels: a main task keyed by CN_S_TASK_NO, subtasks sharing that number
 * and told apart by CN_N_ORDER, and action nodes keyed by task number, order and action code, plus
 * a track log per action. Each class lands in a MongoDB collection of its own name through
 * MongoDBSingleton. EnentListen locates an action by exactly those three keys.
 */
using System;
using MongoDB.Bson;

namespace Bridedex.iWCS.Model
{
    /// <summary>
    /// 主任务
    /// </summary>
    public class TN_I_TASK_MST
    {
        public ObjectId _id { get; set; }
        public string CN_S_TASK_NO { get; set; }
        public string CN_S_SOURCE_NO { get; set; }
        public string CN_S_STATUS { get; set; }
        /// <summary>
        /// Priority is a string, for example "1" in the demo.
        /// </summary>
        public string CN_N_PRIORITY { get; set; }
        public string CN_S_END_BIT { get; set; }
        /// <summary>
        /// This is an int, unlike CN_S_END_BIT, which is a string.
        /// </summary>
        public int CN_S_END_AGVBIT { get; set; }
        public int CN_S_ORDER_NO { get; set; }
        public string CN_S_TASK_MODEL { get; set; }
        public string CN_S_ForkliftNo { get; set; }
        /// <summary>
        /// Working start and end times are strings, while CN_T_MODIFY is a DateTime.
        /// </summary>
        public string CN_DT_START_WORKING { get; set; }
        public string CN_DT_END_WORKING { get; set; }
        public DateTime CN_T_MODIFY { get; set; }
    }

    /// <summary>
    /// 子任务
    /// </summary>
    public class TN_I_TASK_DTL
    {
        public ObjectId _id { get; set; }
        public string CN_S_TASK_NO { get; set; }
        public int CN_N_ORDER { get; set; }
        /// <summary>
        /// The example builds this as task number + "_" + order, and the AGV report refers to the
        /// subtask by it.
        /// </summary>
        public string CN_S_SUBTASK_NO { get; set; }
        public int CN_N_START_AGV_BIT { get; set; }
        public int CN_N_END_AGV_BIT { get; set; }
        public string CN_S_STATUS { get; set; }
        public int CN_N_STARTUP_COND { get; set; }
        public string CN_S_END_BIT { get; set; }
        public DateTime CN_T_MODIFY { get; set; }
    }

    /// <summary>
    /// 子任务流程动作节点
    /// </summary>
    public class TN_I_TASK_DTL_ACTION
    {
        public ObjectId _id { get; set; }
        public string CN_S_TASK_NO { get; set; }
        public int CN_N_ORDER { get; set; }
        /// <summary>
        /// Values follow TaskFlowAction; the example uses 0.
        /// </summary>
        public int CN_N_ACTION_CODE { get; set; }
        public int CN_N_ACTION_ORDER { get; set; }
        public int CN_N_ACTIVITY_NOTE { get; set; }
        /// <summary>
        /// EnentListen sets this to 1.
        /// </summary>
        public int CN_N_PUBLISH_EVENT { get; set; }
        public string CN_S_PROGRAM_TYPE { get; set; }
        public string CN_S_PROGRAM_CODE { get; set; }
        public string CN_C_IS_CONTROL { get; set; }
        public string CN_S_DEVICE_CODE { get; set; }
        public string Ext1 { get; set; }
        public string Ext2 { get; set; }
        public string Ext3 { get; set; }
    }

    /// <summary>
    /// 动作节点跟踪日志
    /// </summary>
    public class TN_I_TASK_DTL_ACTION_TrackLog
    {
        public ObjectId _id { get; set; }
        public string CN_S_TASK_NO { get; set; }
        public int CN_N_ORDER { get; set; }
        /// <summary>
        /// Holds an int despite its S prefix.
        /// </summary>
        public int CN_S_ACTION_CODE { get; set; }
        public string CN_S_STATUS { get; set; }
        public string CN_T_CREATE { get; set; }
        public string Ext1 { get; set; }
        public string Ext2 { get; set; }
        public string Ext3 { get; set; }
        public int Ext4 { get; set; }
        public int Ext5 { get; set; }
        public int Ext6 { get; set; }
    }
}
