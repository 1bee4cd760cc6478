/*
 * Two command queue documents, one named for WMS and one for PLC. Both keep command text, an error
 * message, stack info, a command type and an equipment id. The WMS one keeps its time as a
 * DateTime. The PLC one keeps its time as a string and adds a task number, IP, port and an int
 * execution count.
 */
using System;
using MongoDB.Bson;

namespace Bridedex.iWCS.Model
{
    public class TN_MID_WMS_COMMANDEQ
    {
        public ObjectId _id { get; set; }
        public string CN_CommandText { get; set; }
        public string ErrMsg { get; set; }
        public string StackInfo { get; set; }
        public DateTime CN_StackTime { get; set; }
        public string CommandType { get; set; }
        public string CN_EquipmentID { get; set; }
        public string Ext1 { get; set; }
        public string Ext2 { get; set; }
        public string Ext3 { get; set; }
    }

    public class TN_MID_PLC_COMMANDEQ
    {
        public ObjectId _id { get; set; }
        public string CN_TASK_NO { get; set; }
        public string CN_CommandText { get; set; }
        public string ErrMsg { get; set; }
        public string StackInfo { get; set; }
        public string CN_StackTime { get; set; }
        public string CommandType { get; set; }
        public string CN_EquipmentID { get; set; }
        public string CN_IP { get; set; }
        public string CN_Port { get; set; }
        public int ExecNumber { get; set; }
    }
}
