/*
 * One queued device command document. WorkflowDispatch fills TaskNo, ActionCode, the action's JSON
 * as CommandText and Status 未发送; the times are stored as strings.
 */
using MongoDB.Bson;

namespace Bridedex.iWCS.Model
{
    /// <summary>
    /// 设备指令队列
    /// </summary>
    public class EquipmentCommandEQ
    {
        public ObjectId _id { get; set; }
        public string TaskNo { get; set; }
        public int ActionCode { get; set; }
        public string CommandText { get; set; }
        public string Status { get; set; }
        public int SendCount { get; set; }
        public string SendTime { get; set; }
        public string CreateTime { get; set; }
    }
}
