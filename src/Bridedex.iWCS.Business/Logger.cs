/*
 * Writes system log and online-presence records to MongoDB through the shared MongoDBSingleton,
 * and forwards interface log payloads to the AMS device's web API. AddOnline inserts an IP/port
 * record and DeleteOnline removes a matching one, so the two work as a pair.
 */
using System;
using System.Collections.Generic;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.Interface;
using Bridedex.iWCS.Common;

namespace Bridedex.iWCS.Business
{
    public class Logger
    {
        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool AddLog(string msg, string logSrc)
        {
            TN_SYS_LOG _TN_SYS_LOG = new TN_SYS_LOG();
            _TN_SYS_LOG.CN_S_LOGID = Guid.NewGuid().ToString();
            _TN_SYS_LOG.CN_S_LOGDESC = msg;
            // Every entry written here gets log type "1" and the caller's source as its modifier
            // name. The id is a fresh GUID string, so identical messages still become separate
            // records.
            _TN_SYS_LOG.CN_S_LOGTYPE = "1";
            _TN_SYS_LOG.CN_S_MODIFY_NAME = logSrc;
            _TN_SYS_LOG.CN_T_MODIFY = DateTime.Now;
            return MongoDBSingleton.Instance.Insert(_TN_SYS_LOG);
        }

        public bool AddOnline(string ip, int port)
        {
            TN_SYS_ONLINE _TN_SYS_ONLINE = new TN_SYS_ONLINE();
            _TN_SYS_ONLINE.CN_S_IP = ip;
            _TN_SYS_ONLINE.CN_I_PORT = port;
            _TN_SYS_ONLINE.CN_T_TIME = DateTime.Now;
            return MongoDBSingleton.Instance.Insert(_TN_SYS_ONLINE);
        }

        public void DeleteOnline(string ip, int port)
        {
            // Only the first record matching both IP and port is found, and it is then removed by
            // its _id. If AddOnline inserted duplicates, each call removes one of them, and no
            // match does nothing.
            var query = Query.And(Query.EQ("CN_S_IP", ip), Query.EQ("CN_I_PORT", port));
            var qos = MongoDBSingleton.Instance.FindOne<TN_SYS_ONLINE>(query, typeof(TN_SYS_ONLINE).Name);
            if (qos != null)
            {
                query = Query.EQ("_id", qos._id);
                MongoDBSingleton.Instance.Remove<TN_SYS_ONLINE>(query);
            }
        }

        public void RequestInterfaceLog(string msgData)
        {
            // When no AMS device is configured, the payload is neither sent nor logged.
            HardwareAccessObject AMSHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (AMSHAO!=null)
            {
               // The endpoint name is appended straight onto the device's WebApiUrl, and the JSON
               // payload is passed through unchanged.
               string resultAMS= AMSHAO._WebApiClientInstance.GetWebRequest(AMSHAO._WebApiClientInstance.WebApiUrl + "UpperSysInterfaceLog", msgData, "application/json");
               CMMLog.Info("异常写入AMS日志结果:" + resultAMS);
            }
        }

        public void ReceiveInterfaceLog(string msgData)
        {
            HardwareAccessObject AMSHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO("AMS");
            if (AMSHAO != null)
            {
                // Same path as RequestInterfaceLog, but it targets the ReceiveInterfaceLog
                // endpoint.
                string resultAMS = AMSHAO._WebApiClientInstance.GetWebRequest(AMSHAO._WebApiClientInstance.WebApiUrl + "ReceiveInterfaceLog", msgData, "application/json");
                CMMLog.Info("异常写入AMS日志结果:" + resultAMS);
            }
        }

    }
}
