/*
 * Reads and moves the activity marker across a task's action nodes, and records per-action track
 * logs in MongoDB. Action nodes in TN_I_TASK_DTL_ACTION are grouped by task number and order;
 * CN_N_ACTIVITY_NOTE = 1 marks the current node, CN_N_ACTION_ORDER gives the sequence, and
 * CN_N_ACTION_CODE identifies the action. SetCurrActionWithActivityNode marks action order 1 as
 * current, after which NextSetActivityNode or GoToNextNextSetActivityNode advances the marker one
 * step per call. Track log entries are written, counted and deleted by the same task, order and
 * action-code key.
 */
using System;
using System.Collections.Generic;
using Bridedex.iWCS.Model;
using Bridedex.iWCS.Common;
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.DeviceDriver.Helper;
using Bridedex.iWCS.MData;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace Bridedex.iWCS.Business
{
    public class WorkFlowAction
    {
        public static bool ExecAction(TN_I_TASK_DTL_ACTION actionModel)
        {
            bool resSign = true;

            return resSign;
        }

        #region 动作节点操作方法

        /// <summary>
        /// 获取当前动作节点
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="orderNo"></param>
        /// <returns></returns>
        public static TN_I_TASK_DTL_ACTION GetCurrActivityNode(string taskNo, int orderNo)
        {
            // Null when no node of this task and order is marked active, for example before
            // SetCurrActionWithActivityNode has run.
            IMongoQuery actionmq = Query.And(Query.EQ("CN_S_TASK_NO", taskNo),
                            Query.EQ("CN_N_ORDER", orderNo),
                            Query.EQ("CN_N_ACTIVITY_NOTE", 1));
            var action = MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL_ACTION>(actionmq, typeof(TN_I_TASK_DTL_ACTION).Name);
            return action;
        }

        /// <summary>
        /// 按动作编号获取动作节点
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="orderNo"></param>
        /// <param name="acttionCode"></param>
        /// <returns></returns>
        public static TN_I_TASK_DTL_ACTION GetActionNode(string taskNo, int orderNo, int acttionCode)
        {
            IMongoQuery actionmq = Query.And(Query.EQ("CN_S_TASK_NO", taskNo),
                Query.EQ("CN_N_ORDER", orderNo), Query.EQ("CN_N_ACTION_CODE", acttionCode));
            var action = MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL_ACTION>(actionmq, typeof(TN_I_TASK_DTL_ACTION).Name);
            // Never returns null: a missing node yields a new, unsaved object carrying only the
            // three keys, so callers cannot use a null check to tell whether the node is stored.
            if (action == null)
            {
                action = new TN_I_TASK_DTL_ACTION()
                {
                    CN_S_TASK_NO = taskNo,
                    CN_N_ORDER = orderNo,
                    CN_N_ACTION_CODE = acttionCode
                };
            }
            return action;
        }

        /// <summary>
        /// 按动作编号获取动作节点集合
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="orderNo"></param>
        /// <param name="acttionCode"></param>
        /// <returns></returns>
        public static List<TN_I_TASK_DTL_ACTION> GetActionListNode(string taskNo, int orderNo, int acttionCode)
        {
            IMongoQuery actionmq = Query.And(Query.EQ("CN_S_TASK_NO", taskNo),
                Query.EQ("CN_N_ORDER", orderNo), Query.EQ("CN_N_ACTION_CODE", acttionCode));
            var list = MongoDBSingleton.Instance.Find<TN_I_TASK_DTL_ACTION>(actionmq, typeof(TN_I_TASK_DTL_ACTION).Name);
            return list;
        }

        /// <summary>
        /// 移交动作节点至下一节点
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="orderNo"></param>
        public static bool GoToNextNextSetActivityNode(string taskNo, int orderNo)
        {
            var current = GetCurrActivityNode(taskNo, orderNo);

            // The short-circuit returns false without touching the database when no node is
            // active.
            return current != null && NextSetActivityNode(current);
        }

        /// <summary>
        /// 移交动作节点至下一节点
        /// </summary>
        /// <param name="actionModel"></param>
        public static bool NextSetActivityNode(TN_I_TASK_DTL_ACTION actionModel)
        {

            // Matches every node of the task and order except the next one, so it clears the
            // current node as well as any other active flags.
            IMongoQuery currmq = Query.And(Query.EQ("CN_S_TASK_NO", actionModel.CN_S_TASK_NO),
                            Query.EQ("CN_N_ORDER", actionModel.CN_N_ORDER),
                            Query.NE("CN_N_ACTION_ORDER", actionModel.CN_N_ACTION_ORDER + 1));
            IMongoQuery nextmq = Query.And(Query.EQ("CN_S_TASK_NO", actionModel.CN_S_TASK_NO),
                            Query.EQ("CN_N_ORDER", actionModel.CN_N_ORDER),
                            Query.EQ("CN_N_ACTION_ORDER", actionModel.CN_N_ACTION_ORDER + 1));

            var cmq = Update.Set("CN_N_ACTIVITY_NOTE", 0);
            var umq = Update.Set("CN_N_ACTIVITY_NOTE", 1);

            // Marking the next node before clearing the rest means two nodes are briefly active
            // rather than none. Example: from action order 3, node 4 is set active, then nodes 1,
            // 2, 3 and 5 onward are cleared. UpdateFlags.None sets only the first node with that
            // action order.
            var flag1 = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL_ACTION>(nextmq, umq, UpdateFlags.None);
            var flag2 = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL_ACTION>(currmq, cmq, UpdateFlags.Multi);
            // True only when both updates report success.
            return flag1 && flag2;
        }

        public static bool SetCurrActionWithActivityNode(string taskNo, int orderNo)
        {
            // Sets only the node with action order 1 active; other nodes' flags are not cleared
            // here, unlike in NextSetActivityNode.
            IMongoQuery currmq = Query.And(Query.EQ("CN_S_TASK_NO", taskNo),
                Query.EQ("CN_N_ORDER", orderNo), Query.EQ("CN_N_ACTION_ORDER", 1));

            var cmq = Update.Set("CN_N_ACTIVITY_NOTE", 1);

            return MongoDBSingleton.Instance.Update<TN_I_TASK_DTL_ACTION>(currmq, cmq, UpdateFlags.None);
        }

        #endregion

        /// <summary>
        /// 按设备编码查询动作
        /// </summary>
        /// <param name="deviceCode"></param>
        /// <returns></returns>
        public static TN_I_TASK_DTL_ACTION GetActionWithDeviceCode(string deviceCode)
        {
            // Matches on device code alone, across all tasks and orders, returning a single node;
            // GetActionListWithDeviceCode returns every match.
            IMongoQuery actionmq = Query.EQ("CN_S_DEVICE_CODE", deviceCode);
            var action = MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL_ACTION>(actionmq, typeof(TN_I_TASK_DTL_ACTION).Name);
            return action;
        }

        public static List<TN_I_TASK_DTL_ACTION> GetActionListWithDeviceCode(string deviceCode)
        {
            IMongoQuery actionmq = Query.EQ("CN_S_DEVICE_CODE", deviceCode);
            var list = MongoDBSingleton.Instance.Find<TN_I_TASK_DTL_ACTION>(actionmq, typeof(TN_I_TASK_DTL_ACTION).Name);
            return list;
        }

        public static bool TrackLog(string taskNo, int orderNo, int actionCode, string status, string ext1 = "", string ext2 = "", string ext3 = "",
            int ext4 = 0, int ext5 = 0, int ext6 = 0)
        {
            TN_I_TASK_DTL_ACTION_TrackLog model = new TN_I_TASK_DTL_ACTION_TrackLog();
            model.CN_S_TASK_NO = taskNo;
            model.CN_N_ORDER = orderNo;
            // The int action code is stored in CN_S_ACTION_CODE; ExistsTrackLogs and
            // RemoveTrackLogs also query that field with an int, so the stored numbers match.
            model.CN_S_ACTION_CODE = actionCode;
            model.CN_S_STATUS = status;
            // Local time stored as text with four fractional-second digits after a space, so
            // sorting on this field orders by text.
            model.CN_T_CREATE = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ffff");
            model.Ext1 = ext1;
            model.Ext2 = ext2;
            model.Ext3 = ext3;
            model.Ext4 = ext4;
            model.Ext5 = ext5;
            model.Ext6 = ext6;

            return MongoDBSingleton.Instance.Insert<TN_I_TASK_DTL_ACTION_TrackLog>(model);
        }

        public static bool ExistsTrackLogs(string taskNo, int orderNo, int actionCode)
        {
            IMongoQuery mq = Query.And(Query.EQ("CN_S_TASK_NO", taskNo),
                                       Query.EQ("CN_N_ORDER", orderNo),
                                       Query.EQ("CN_S_ACTION_CODE", actionCode)
                                       );
            var result = MongoDBSingleton.Instance.FindCount<TN_I_TASK_DTL_ACTION_TrackLog>(mq,
                typeof(TN_I_TASK_DTL_ACTION_TrackLog).Name);
            // Any count above zero means at least one log exists for the key.
            return result == 0 ? false : true;
        }

        public static bool RemoveTrackLogs(string taskNo, int orderNo, int actionCode)
        {
            IMongoQuery mq = Query.And(Query.EQ("CN_S_TASK_NO", taskNo),
                                       Query.EQ("CN_N_ORDER", orderNo),
                                       Query.EQ("CN_S_ACTION_CODE", actionCode)
                                       );
            // RemoveFlags.None deletes every matching log, not only the first.
            var result = MongoDBSingleton.Instance.Remove<TN_I_TASK_DTL_ACTION_TrackLog>(mq,
                typeof(TN_I_TASK_DTL_ACTION_TrackLog).Name, RemoveFlags.None);
            return result;
        }
    }
}
