/*
 * Stores, queries, updates and deletes EquipmentCommandEQ documents in their MongoDB collection
 * through MongoDBSingleton. New records get a creation timestamp. Status updates to "已发送" also
 * advance the send counter and stamp the send time.
 */
using Bridedex.iWCS.Common;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;

namespace Bridedex.iWCS.Business
{
    public class EquipmentCommandEQBLL
    {
        /// <summary>
        /// Forwards the filter, the result limit and the sort order to the collection named after
        /// the type.
        /// </summary>
        public List<EquipmentCommandEQ> FindCommand(IMongoQuery query, int top, SortByDocument sortBy)
        {
            return MongoDBSingleton.Instance.Find<EquipmentCommandEQ>(query, top, "_id_", typeof(EquipmentCommandEQ).Name, sortBy);
        }

        public bool AddCommandEQ(EquipmentCommandEQ commandEQ)
        {
            // Any CreateTime the caller set is overwritten with the current time in millisecond
            // precision.
            commandEQ.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            return MongoDBSingleton.Instance.Insert<EquipmentCommandEQ>(commandEQ);
        }

        public bool UpdateCommandEQStatus(ObjectId _id, string state, int currSendCount = 0)
        {
            IMongoQuery wheresql = Query.EQ("_id", _id);
            UpdateBuilder buildersql = Update.Set("Status", state);
            // Only the exact state "已发送" touches SendCount. The caller passes the current count,
            // so 2 is stored as 3, and the default 0 stores 1.
            if (state == "已发送")
            {
                buildersql=buildersql.Set("SendCount", currSendCount + 1);
                buildersql = buildersql.Set("SendTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return MongoDBSingleton.Instance.Update<EquipmentCommandEQ>(wheresql, buildersql);
        }

        public void DeleteCommandEQ(ObjectId _id)
        {
            IMongoQuery wheresql = Query.EQ("_id", _id);
            // The debug line is written before the removal, and the result of Remove is discarded.
            CMMLog.Debug("删除指令" + _id.ToString());
            MongoDBSingleton.Instance.Remove<EquipmentCommandEQ>(wheresql, typeof(EquipmentCommandEQ).Name);

        }
    }
}
