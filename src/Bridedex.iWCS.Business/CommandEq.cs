/*
 * Records incoming and outgoing device commands as queue documents in MongoDB through the shared
 * MongoDBSingleton. WMS commands go to the TN_MID_WMS_COMMANDEQ collection. AGV and PLC commands
 * share the TN_MID_PLC_COMMANDEQ collection and are told apart by CN_EquipmentID. AGV inserts are
 * skipped when the task number is already queued. PLC inserts need a connected PLC entry from
 * HardwareAccessHelper to supply the IP and port.
 */
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bridedex.iWCS.Business
{
    public class CommandEq
    {
        #region WMS
        /// <summary>
        /// 增加WMS接收指令
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="commandType"></param>
        /// <param name="errMsg"></param>
        public bool AddWMSCommandEq(string msg, string commandType, string errMsg)
        {
            // The stack time is stored here as a DateTime, while PLC-collection records store it
            // as a formatted string.
            TN_MID_WMS_COMMANDEQ model = new TN_MID_WMS_COMMANDEQ();
            model.CN_CommandText = msg;
            model.ErrMsg = errMsg;
            model.StackInfo = "";
            model.CN_StackTime = DateTime.Now;
            model.CommandType = commandType;
            model.CN_EquipmentID = "WMS";
            return MongoDBSingleton.Instance.Insert<TN_MID_WMS_COMMANDEQ>(model);
        }
        /// <summary>
        /// A call with only three arguments binds to the overload above, because C# prefers the
        /// candidate that needs no default values; this one is reached only when at least one ext
        /// value is passed.
        /// </summary>
        public bool AddWMSCommandEq(string msg, string commandType, string errMsg, string ext1 = null, string ext2 = null, string ext3 = null)
        {
            TN_MID_WMS_COMMANDEQ model = new TN_MID_WMS_COMMANDEQ();
            model.CN_CommandText = msg;
            model.ErrMsg = errMsg;
            model.StackInfo = "";
            model.CN_StackTime = DateTime.Now;
            model.CommandType = commandType;
            model.CN_EquipmentID = "WMS";
            model.Ext1 = ext1;
            model.Ext2 = ext2;
            model.Ext3 = ext3;
            return MongoDBSingleton.Instance.Insert<TN_MID_WMS_COMMANDEQ>(model);
        }
        #endregion

        /// <summary>
        /// Shared by all calls on this instance and overwritten by each AGV insert, so it only ever
        /// holds the most recent task-number filter.
        /// </summary>
        private IMongoQuery query;

        /// <summary>
        /// 增加AGV接收指令
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="commandType"></param>
        /// <param name="errMsg"></param>
        public bool AddAGVCommandEq(string msg, string commandType, string errMsg, string taskNo, string orderNo = "")
        {
            bool result = false;
            // The lookup and the insert are separate steps, so the check only prevents a duplicate
            // CN_TASK_NO that is already stored when the lookup runs.
            query = Query.EQ("CN_TASK_NO", taskNo);
            List<TN_MID_PLC_COMMANDEQ> list = MongoDBSingleton.Instance.Find<TN_MID_PLC_COMMANDEQ>(query, typeof(TN_MID_PLC_COMMANDEQ).Name);
            // If a record with this task number exists, nothing is written and the method returns
            // false, the same as a failed insert.
            if (list.Count == 0)
            {
                TN_MID_PLC_COMMANDEQ model = new TN_MID_PLC_COMMANDEQ();
                model.CN_TASK_NO = taskNo;
                model.CN_CommandText = msg;
                model.ErrMsg = errMsg;
                // For AGV records, StackInfo carries the order number, which defaults to an empty
                // string.
                model.StackInfo = orderNo;
                // The format puts a space before four fractional-second digits, so these strings
                // differ in shape from the dot-separated milliseconds used in EquipmentCommandEQ.
                model.CN_StackTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff");
                model.CommandType = commandType;
                model.CN_EquipmentID = "AGV";
                model.ExecNumber = 0;
                result = MongoDBSingleton.Instance.Insert<TN_MID_PLC_COMMANDEQ>(model);
            }
            return result;
        }

        /// <summary>
        /// 增加PLC发送指令
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="commandType"></param>
        public bool AddPLCCommandEq(string commandText, string commandType,string taskNo,int serialNumber)
        {
            // Only the first hardware entry with DeviceType "PLC" is used; when there is none,
            // nothing is queued and false is returned.
            HardwareAccessObject plcHAO = HardwareAccessHelper.Instance.PLCHAOList.FirstOrDefault(p => p.DeviceType == "PLC");
            if (plcHAO != null)
            {
                TN_MID_PLC_COMMANDEQ model = new TN_MID_PLC_COMMANDEQ();
                model.CN_CommandText = commandText;
                model.ErrMsg = "没有发现PLC连接成功";
                // StackInfo joins the task number and serial with '#'; for example, task "T7" with
                // serial 3 gives "T7#3".
                model.StackInfo = taskNo + "#" + serialNumber;
                model.CN_StackTime =DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff");
                model.CommandType = commandType;
                model.CN_EquipmentID = "PLC";
                // The target endpoint is copied onto the record, so the record keeps the address
                // that was current when it was queued.
                model.CN_IP = plcHAO.IPAddress;
                model.CN_Port = plcHAO.Port.ToString();
                model.ExecNumber = 0;
                return MongoDBSingleton.Instance.Insert<TN_MID_PLC_COMMANDEQ>(model);
            }
            return false;
        }

    }
}
