/*
 * System documents: a log entry with id, description, type, modifier name and time; an online
 * record of an IP, an int port and a time; and a code mapping that pairs an external system and
 * its code of a given type with the code WCS uses.
 */
using System;
using MongoDB.Bson;

namespace Bridedex.iWCS.Model
{
    public class TN_SYS_LOG
    {
        public ObjectId _id { get; set; }
        public string CN_S_LOGID { get; set; }
        public string CN_S_LOGDESC { get; set; }
        public string CN_S_LOGTYPE { get; set; }
        public string CN_S_MODIFY_NAME { get; set; }
        public DateTime CN_T_MODIFY { get; set; }
    }

    public class TN_SYS_ONLINE
    {
        public ObjectId _id { get; set; }
        public string CN_S_IP { get; set; }
        public int CN_I_PORT { get; set; }
        public DateTime CN_T_TIME { get; set; }
    }

    /// <summary>
    /// WCS和外部系统的编码转换
    /// </summary>
    public class TN_SYS_EXTERN
    {
        public ObjectId _id { get; set; }
        public string CN_S_EXTERN_SYSTEM { get; set; }
        public string CN_S_EXTERN_SYSTEM_CODE { get; set; }
        public string CN_S_CODE_TYPE { get; set; }
        public string CN_S_CONVERT_CODE { get; set; }
    }
}
