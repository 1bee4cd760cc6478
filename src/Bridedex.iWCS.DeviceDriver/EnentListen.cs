/*
 * Subscribes an action node to events. It sets CN_N_PUBLISH_EVENT to 1 on the first stored action
 * that matches the task number, order and action code. When no document matches, it inserts the
 * given action with the flag set instead.
 */
using Bridedex.iWCS.Interface;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Bridedex.iWCS.DeviceDriver
{
    /// <summary>
    /// 事件订阅：动作节点标记 CN_N_PUBLISH_EVENT = 1
    /// </summary>
    public class EnentListen : IEnentListen
    {
        public bool EnentSubscribe(TN_I_TASK_DTL_ACTION action)
        {
            IMongoQuery query = Query.And(Query.EQ("CN_S_TASK_NO", action.CN_S_TASK_NO),
                Query.EQ("CN_N_ORDER", action.CN_N_ORDER), Query.EQ("CN_N_ACTION_CODE", action.CN_N_ACTION_CODE));
            // Update returns MatchedCount > 0, so an action already flagged still counts as found
            // and is not inserted again.
            if (MongoDBSingleton.Instance.Update<TN_I_TASK_DTL_ACTION>(query, Update.Set("CN_N_PUBLISH_EVENT", 1)))
            {
                return true;
            }
            // A fresh id keeps the insert from reusing whatever _id the caller's object carried.
            action._id = ObjectId.GenerateNewId();
            action.CN_N_PUBLISH_EVENT = 1;
            return MongoDBSingleton.Instance.Insert(action);
        }
    }
}
