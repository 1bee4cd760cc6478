/*
 * Runs call-type transport tasks stored in MongoDB. Each task is a master row in TN_I_TASK_MST
 * with ordered sub-tasks in TN_I_TASK_DTL, keyed by CN_S_TASK_NO plus CN_N_ORDER, and has related
 * action, track-log and command rows. DoToAGVTask and CallStartTask dispatch work through
 * CommTaskSubFlowWork, which calls AGVAction to post an XML AddNewOrder request to the AGV web
 * service found for equipment code "1". CallChangeTaskStatus and CallCompleteTask move statuses
 * forward, and finishing the last sub-task closes the task and then removes its rows through
 * DeleteTask. Priority change, cancellation and forced completion requested from the web UI run on
 * background Tasks and report each step to the device driver through workflowToDeviceDriver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bridedex.iWCS.Model;
using Bridedex.iWCS.MData;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.Common;
using Bridedex.iWCS.AGVWebService;
using Bridedex.iWCS.Interface;
using Bridedex.iWCS.Factroy;

namespace Bridedex.iWCS.Business
{
    /// <summary>
    /// Task state lives in MongoDB through MongoDBSingleton.Instance rather than in fields, so the
    /// only instance state is _CommandEq.
    /// </summary>
    public class ICallTaskProcessing
    {
        /// <summary>
        /// AddNewOrder uses this to store a request the AGV side rejected or that threw, together
        /// with the "CALLADDAGV" marker, a message, the task number and the order. It does so only
        /// when isWriteLog is true.
        /// </summary>
        CommandEq _CommandEq = new CommandEq();

        /// <summary>
        /// Returns at most top master rows matching query, sorted by sortBy, from the collection
        /// named after the TN_I_TASK_MST type.
        /// </summary>
        public List<TN_I_TASK_MST> Find(IMongoQuery query, int top, SortByDocument sortBy)
        {
            return MongoDBSingleton.Instance.Find<TN_I_TASK_MST>(query, top, "_id_", typeof(TN_I_TASK_MST).Name, sortBy);
        }
        public TN_I_TASK_MST FindTask(string taskNo)
        {
            // Matches on the task number and returns one master row. ChangeTaskTargetBit,
            // CallCompleteTask and WebUIUpdateTaskPriAsynEvent treat a null result as "task not
            // found" and then write nothing.
            IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
            return MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(query, typeof(TN_I_TASK_MST).Name);
        }
        public TN_I_TASK_MST FindUpperTask(string upperTaskNo)
        {
            // Matches on CN_S_SOURCE_NO, the number carried over from the upstream order, not on
            // CN_S_TASK_NO.
            IMongoQuery query = Query.EQ("CN_S_SOURCE_NO", upperTaskNo); 
            return MongoDBSingleton.Instance.FindOne<TN_I_TASK_MST>(query, typeof(TN_I_TASK_MST).Name);
        }
        public List<TN_I_TASK_DTL> FindSubTask(IMongoQuery query)
        {
            // Returns every sub-task matching the query, in the order the driver yields them.
            // CommTaskSubFlowWork sorts by CN_N_ORDER itself before dispatching.
            return MongoDBSingleton.Instance.Find<TN_I_TASK_DTL>(query, typeof(TN_I_TASK_DTL).Name);
        }
        public TN_I_TASK_DTL FindOneSubTask(IMongoQuery query)
        {
            return MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL>(query, typeof(TN_I_TASK_DTL).Name);
        }
        public TN_I_TASK_DTL FindOneSubTask(string taskNo, int orderNo)
        {
            // A sub-task is identified by the pair task number plus CN_N_ORDER. Orders are
            // consecutive here: DoToAGVTask starts at 1, and CallCompleteTask finds the next step
            // by looking up order + 1.
            IMongoQuery query = Query.And(new IMongoQuery[]{
                Query.EQ("CN_S_TASK_NO", taskNo),
                Query.EQ("CN_N_ORDER", orderNo)
                });
            return MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL>(query, typeof(TN_I_TASK_DTL).Name);
        }
        public bool UpdateTask(string taskNo, string state)
        {
            IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
            // The status is free text. Values written in this file include "已推送", "未执行", "待推送",
            // "挂起成功", "已完成" and "强制完成中", and other methods compare against these exact strings.
            UpdateBuilder update = Update.Set("CN_S_STATUS", state);
            return MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update, UpdateFlags.None);
        }
        public bool UpdateTaskPri(string taskNo, string taskPri)
        {
            IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
            // Only the master row changes, and the priority is stored as the given string. The AGV
            // side is not told here, so callers send ChangeOrder first and save the value
            // afterwards.
            UpdateBuilder update = Update.Set("CN_N_PRIORITY", taskPri);
            return MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update, UpdateFlags.None);
        }
        public bool DeleteTask(string taskNo)
        {
            IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
            // The dependent rows are removed only when removing the master reports success. A task
            // whose master row is already gone therefore keeps any orphaned sub-task, action and
            // log rows.
            bool flag = MongoDBSingleton.Instance.Remove<TN_I_TASK_MST>(query, typeof(TN_I_TASK_MST).Name);
            if (flag)
            {
                //历史表不要删除。
                MongoDBSingleton.Instance.Remove<TN_I_TASK_DTL>(query, typeof(TN_I_TASK_DTL).Name);
                MongoDBSingleton.Instance.Remove<TN_I_TASK_DTL_ACTION>(query, typeof(TN_I_TASK_DTL_ACTION).Name);
                MongoDBSingleton.Instance.Remove<TN_I_TASK_DTL_ACTION_TrackLog>(query, typeof(TN_I_TASK_DTL_ACTION_TrackLog).Name);
                // Equipment command rows key their task by a field named TaskNo, so the filter is
                // rebuilt before the last removal.
                query = Query.EQ("TaskNo", taskNo);
                MongoDBSingleton.Instance.Remove<EquipmentCommandEQ>(query, typeof(EquipmentCommandEQ).Name);
            }
            // Only the master removal result is returned; the results of the dependent removals
            // are ignored.
            return flag;
        }

        /// <summary>
        /// Redirects a task to a new end location. The storage bit code is translated through
        /// StockInstance into the AGV's numeric bit code, and both values are written to the master
        /// and to the single sub-task at orderIndex.
        /// </summary>
        public bool ChangeTaskTargetBit(string taskNo, int orderIndex, string stockNo, string targetBit)
        {
            bool ret = true;
            TN_I_TASK_MST main = FindTask(taskNo);
            // When taskNo matches no master row, nothing is written and the method returns true,
            // because ret starts as true.
            if (main != null)
            {
                string old = main.CN_S_END_BIT;
                int agvCode = StockInstance.Instance.GetAGVCodeForBitCode(targetBit);
                //1.1 update main task
                IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
                // The master stores the AGV code under CN_S_END_AGVBIT, while the sub-task uses
                // CN_N_END_AGV_BIT. These two field names differ and must stay as they are.
                UpdateBuilder update = Update.Set("CN_S_END_BIT", targetBit).Set("CN_S_END_AGVBIT", agvCode);
                bool flag1 = MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update, UpdateFlags.None);
                //1.2 update sub task
                query = Query.And(new IMongoQuery[]{
                    Query.EQ("CN_S_TASK_NO", taskNo),
                    Query.EQ("CN_N_ORDER", orderIndex)
                    });
                update = Update.Set("CN_S_END_BIT", targetBit).Set("CN_N_END_AGV_BIT", agvCode);
                bool flag2 = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update, UpdateFlags.None);

                // Both updates have already run by this point. The result is true only when each
                // reported success, and a failure in one does not undo the other.
                ret = flag1 & flag2;
            }
            return ret;
        }


        /// <summary>
        /// Sends every sub-task of mstTask to the AGV host found by its NoneAction node's program
        /// code, and marks each accepted sub-task "已推送". Returns true when at least one sub-task
        /// was accepted; the master is then promoted as well. For example, with three sub-tasks of
        /// which one is accepted, the master becomes "已推送" and the method returns true.
        /// </summary>
        public bool AddNewOrder(TN_I_TASK_MST mstTask, bool isWriteLog = true)
        {
            int upsum = 0;//更新成功的数量
            int sum = 0;	//子任务数量
            List<TN_I_TASK_DTL> list = FindSubTask(Query.EQ("CN_S_TASK_NO", mstTask.CN_S_TASK_NO));
            sum = list.Count;
            foreach (TN_I_TASK_DTL item in list)
            {
                // A sub-task without a NoneAction node is skipped silently. Nothing is sent and no
                // error row is written for it.
                TN_I_TASK_DTL_ACTION actionModel = WorkFlowAction.GetActionNode(item.CN_S_TASK_NO, item.CN_N_ORDER, (int)TaskFlowAction.NoneAction);
                if (actionModel != null)
                {
                    int ret = 0;
                    HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO(actionModel.CN_S_PROGRAM_CODE);
                    //Priority, TaskStatus, StartBit, EndBit, StartAGVBit, EndAGVBit, OrderNo
                    StringBuilder sb = new StringBuilder();
                    sb.Append("<Req>");
                    // With priority 5, program code "1", AGV bits 101 to 205, sub-task number
                    // "T1_1" and order 1, the request is <Req><Order Pri='5' TS='1' From='101'
                    // To='205' No='T1_1' Ext1='1' Ext2='CALLADDAGV'  Ext3='' /></Req>. No is taken
                    // from CN_S_SUBTASK_NO here, whereas AGVAction builds it from the task number
                    // and order.
                    sb.Append("<Order " +
                        "Pri='" + mstTask.CN_N_PRIORITY.ToString() + "' " +
                        "TS='" + actionModel.CN_S_PROGRAM_CODE + "' " +
                        "From='" + item.CN_N_START_AGV_BIT.ToString() + "' " +
                        "To='" + item.CN_N_END_AGV_BIT.ToString() + "' " +
                        "No='" + item.CN_S_SUBTASK_NO + "' " +
                        "Ext1='" + item.CN_N_ORDER.ToString() + "' " +
                        "Ext2='CALLADDAGV' " +
                        " Ext3='' " +
                        "/>");
                    sb.Append("</Req>");
                    // When no hardware object exists for the program code, nothing is sent,
                    // nothing is logged, and the sub-task keeps its status.
                    if (hao != null)
                    {
                        try
                        {
                            object webResult = hao._WebServiceInstance.Invoke("AddNewOrder", new object[] { sb.ToString() });
                            string errorMsg = string.Empty;
                            // AGVXmlResult turns the XML reply into a numeric code, where 0 means
                            // accepted, and puts the reply's message into errorMsg.
                            ret = AGVHelper.Instance.AGVXmlResult((string)webResult, out errorMsg);
                            CMMLog.Info("[ICallTaskProcessing-AddNewOrder]WCS To AGV下达任务状态=" + ret + "！下达数据=" + sb.ToString());
                            // Any non-zero code counts as a rejection. The sub-task status stays
                            // as it was, so this sub-task does not add to upsum.
                            if (ret != 0)
                            {
                                //写下达命令出错表.
                                if (isWriteLog)
                                {
                                    _CommandEq.AddAGVCommandEq(sb.ToString(), "CALLADDAGV", "AMS系统-AGV新增任务失败！", item.CN_S_TASK_NO, item.CN_N_ORDER.ToString());
                                }
                            }
                            else
                            {
                                //AMS-AGV-->WCS状态为已推送。
                                IMongoQuery query = Query.And(new IMongoQuery[]{
                             Query.EQ("CN_S_TASK_NO", item.CN_S_TASK_NO),
                             Query.EQ("CN_N_ORDER", item.CN_N_ORDER)
                            });
                                UpdateBuilder update = Update.Set("CN_S_STATUS", "已推送");
                                // The filter includes the order, so only this sub-task becomes
                                // "已推送", not its siblings.
                                MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update);
                                upsum++;
                                WorkFlowAction.TrackLog(item.CN_S_TASK_NO, item.CN_N_ORDER, 0, "已推送", "", "", "", 0, 0, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception, including a reply that is not a string failing the
                            // cast, is recorded in the error store in the same way as a rejected
                            // order.
                            ret = 99999;
                            if (isWriteLog)
                            {
                                _CommandEq.AddAGVCommandEq(sb.ToString(), "CALLADDAGV", "AMS系统-AGV新增任务失败！", item.CN_S_TASK_NO, item.CN_N_ORDER.ToString());
                            }

                            CMMLog.Info("[ICallTaskProcessing-AddNewOrder]下达任务失败;参数=" + sb.ToString() + ";异常信息=" + ex.Message);
                        }
                    }

                }
            }
            // The master is promoted as soon as any single sub-task was accepted, so a partly sent
            // task already shows "已推送".
            if (upsum > 0)
            {
                //主任务状态为已推送
                IMongoQuery query = Query.EQ("CN_S_TASK_NO", mstTask.CN_S_TASK_NO);
                UpdateBuilder update = Update.Set("CN_S_STATUS", "已推送");
                MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update);
            }
            if (upsum > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a task by dispatching its first sub-task. CN_N_STARTUP_COND on that sub-task
        /// chooses the follow-up: 1 updates statuses according to the task model, and 0 registers a
        /// lift-arrival subscription. With any other value nothing is dispatched and true is
        /// returned.
        /// </summary>
        public bool DoToAGVTask(TN_I_TASK_MST callTask)
        {
            Console.WriteLine("DoToAGVTask");
            bool ret = true;
            UpdateBuilder update = null;
            // The filter requires order 1 still in "未执行". Calling again after a successful push
            // finds nothing and returns false instead of resending; ActivationTask resets the
            // status so the task can be started again.
            IMongoQuery query = Query.And(new IMongoQuery[]{
                Query.EQ("CN_S_TASK_NO", callTask.CN_S_TASK_NO),
                Query.EQ("CN_N_ORDER",1),
                Query.EQ("CN_S_STATUS","未执行")
                });  //横移模式只有一级任务
            TN_I_TASK_DTL item = MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL>(query);
            if (item != null)
            {
                if (item.CN_N_STARTUP_COND == 1)
                {
                    Console.WriteLine("自动启动");
                    // In "独占模式" this sends every sub-task of the task; in every other model it
                    // sends only this first sub-task.
                    ret = CommTaskSubFlowWork(callTask, item, 0, "", "已推送", "");
                    if (ret)
                    {
                        Console.WriteLine("已推送");
                        WorkFlowAction.TrackLog(callTask.CN_S_TASK_NO, callTask.CN_S_ORDER_NO, 0, "已推送", "", "", "", 0, 0, 0);


                        //修改订单状态为“已推送”
                        if (callTask.CN_S_TASK_MODEL == "工序模式")
                        {
                            // In "工序模式" only the dispatched sub-task is marked. The same update,
                            // status plus CN_T_MODIFY, is then applied to the master.
                            query = Query.And(new IMongoQuery[]{
                                    Query.EQ("CN_S_TASK_NO", item.CN_S_TASK_NO ),
                                    Query.EQ("CN_N_ORDER", item.CN_N_ORDER) 
                                });
                            update = Update.Set("CN_S_STATUS", "已推送").Set("CN_T_MODIFY", DateTime.Now);
                            MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update, UpdateFlags.None);
                            //修改任务明细状态为“已推送”
                            query = Query.EQ("CN_S_TASK_NO", item.CN_S_TASK_NO);
                            // This reuses the builder from the sub-task update, so the master
                            // receives the same status and modification time.
                            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update, "TN_I_TASK_MST", UpdateFlags.None);


                            CMMLog.Info("任务推送成功！任务号=" + callTask.CN_S_TASK_NO + ";子任务序号=" + item.CN_N_ORDER);
                        }
                        // The two model checks are separate ifs. A model that is neither of them
                        // leaves all statuses unchanged even after a successful dispatch.
                        if (callTask.CN_S_TASK_MODEL == "独占模式")
                        {
                            //修改订单状态为“已推送”
                            query = Query.And(new IMongoQuery[]{
                                    Query.EQ("CN_S_TASK_NO", item.CN_S_TASK_NO )
                                });
                            update = Update.Set("CN_S_STATUS", "已推送").Set("CN_T_MODIFY", DateTime.Now);
                            // Multi marks every sub-task of the task, which matches
                            // CommTaskSubFlowWork having sent all of them in this model.
                            MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update, UpdateFlags.Multi);
                            //修改任务明细状态为“已推送”
                            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update, "TN_I_TASK_MST", UpdateFlags.None);

                            CMMLog.Info("任务推送成功！任务号=" + callTask.CN_S_TASK_NO + ";子任务序号=" + item.CN_N_ORDER);
                        }
                    }
                    else
                    {
                        CMMLog.Info("任务推送失败！任务号=" + callTask.CN_S_TASK_NO + ";子任务序号=" + item.CN_N_ORDER);
                    }
                }
                // In this branch no status is written after dispatch. The only follow-up is the
                // subscription for the first lift pick-up, when a LiftFetch node exists.
                if (item.CN_N_STARTUP_COND == 0)
                {
                    ret = CommTaskSubFlowWork(callTask, item, 0, "", "已推送", "");
                    if (ret)
                    {
                        //注册订阅
                        //首次工序电梯操作订阅
                        TN_I_TASK_DTL_ACTION action = WorkFlowAction.GetActionNode(item.CN_S_TASK_NO, item.CN_N_ORDER, (int)TaskFlowAction.LiftFetch);
                        if (action != null)
                        {
                            // The action code is changed on the loaded object only, before it is
                            // handed to EnentSubscribe, so the subscription is registered for
                            // LiftArrival. The stored node is not updated here.
                            action.CN_N_ACTION_CODE = (int)TaskFlowAction.LiftArrival;
                            IEnentListen enent = DataAccess.CreateEnentListen();
                            if (enent.EnentSubscribe(action))
                            {
                                CMMLog.Info("首次工序电梯取货订阅事件启动成功！任务号=" + callTask.CN_S_TASK_NO + ";子任务序号=" + item.CN_N_ORDER);
                            }
                            else
                            {
                                CMMLog.Info("首次工序电梯取货订阅事件启动失败！任务号=" + callTask.CN_S_TASK_NO + ";子任务序号=" + item.CN_N_ORDER);
                            }
                        }
                    }
                }
            }
            else
            {
                // False covers three cases: the task has no sub-task at order 1, that sub-task is
                // not in "未执行", or the task does not exist.
                ret = false;
            }
            return ret;
        }

        //旧常用取消接口 after 2015.2
        public StatusEntity CancelTask(string taskNo, string orderNo, string optionType = "")
        {
            // Cancels or suspends a task on the AGV host, one forced CancelOrder per sub-task. The
            // StatusEntity starts with code -1 and ends with the code of the last sub-task that
            // got a reply. An optionType of "" only sends the cancel and changes no local state.
            StatusEntity retModel = new StatusEntity();
            retModel.code = -1;
            IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
            List<TN_I_TASK_DTL> list = FindSubTask(query);
            if (list.Count > 0)
            {
                foreach (TN_I_TASK_DTL item in list)
                {
                    TN_I_TASK_DTL_ACTION actionModel = new TN_I_TASK_DTL_ACTION();
                    actionModel.CN_S_PROGRAM_CODE = "AGV";
                    //需要查找停止任务要发生的目的设备。AGV
                    if (actionModel != null)
                    {
                        //ORDERNO = “任务号_子任务序号”
                        string param = "<Req><Order " +
                            "No='" + item.CN_S_TASK_NO + "_" + item.CN_N_ORDER + "' " +
                            "IKey='' " +
                            "IsForce='1' " +
                            "/></Req>";
                        // The equipment code "1" is fixed, the same as in AGVAction, so the cancel
                        // goes to the device the order was sent to by that path.
                        HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
                        if (hao != null)
                        {
                            try
                            {
                                // No is "<task>_<order>". For example, task T1, order 2 gives
                                // No='T1_2', which is the same No that AGVAction sent for that
                                // sub-task.
                                object result = hao._WebServiceInstance.Invoke("CancelOrder", new object[] { param });
                                string message = string.Empty;
                                // The code is overwritten on each pass of the loop. The returned
                                // code and message therefore describe the last sub-task that got a
                                // reply.
                                retModel.code = AGVHelper.Instance.AGVXmlResult((string)result, out message);
                                retModel.Data = message;
                            }
                            catch (Exception ex)
                            {
                                if (optionType == "2")
                                    CMMLog.Info("取消任务失败;参数=" + param + ";异常信息=" + ex.Message);
                                if (optionType == "1")
                                    CMMLog.Info("挂起任务失败;参数=" + param + ";异常信息=" + ex.Message);
                                // The exception path does not set the code, so a failed call on
                                // the first sub-task leaves -1 and no local status change follows
                                // for it.
                                retModel.Data = "与AGVHost通讯失败！";
                            }
                            // When the AGV side accepts, optionType "1" marks the master "挂起成功",
                            // which CallCompleteTask then refuses to complete. optionType "2"
                            // removes the task and its related rows through DeleteTask.
                            if (retModel.code == 0)
                            {
                                //AGV消息反馈成功
                                if (optionType == "1")
                                {
                                    UpdateTask(taskNo, "挂起成功");
                                }
                                if (optionType == "2")
                                {
                                    DeleteTask(taskNo);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A task with no sub-tasks returns code -1 with this message, and nothing is sent.
                retModel.Data = "找不到任务信息";
            }
            return retModel;
        }

        /// <summary>
        /// Changes a task's AGV priority along one of two paths, chosen by the TaskPirChanged node
        /// of sub-task 1. If that node's CN_N_PUBLISH_EVENT is 1, the change goes to the device
        /// driver. Otherwise, if the order-1 control node is of type AGV, ChangeOrder is sent per
        /// sub-task.
        /// </summary>
        public StatusEntity ChangeAGVTask(string taskNo, string agvPri)
        {
            StatusEntity retModel = new StatusEntity();
            retModel.code = -1;
            try
            {
                IProtocolAnalysis _IProtocolAnalysis = Factroy.DataAccess.CreateProtocolAnalysis();
                TN_I_TASK_DTL_ACTION actionModel = WorkFlowAction.GetActionNode(taskNo, 1, (int)TaskFlowAction.TaskPirChanged);
                //如果没有这个订阅则直接改优先级。1更改优先级 2通知界面更改状态
                //这里的订阅不是数据库的订阅，而是通知界面改变按钮状态的一个假订阅。
                //激活的时候，修改界面按钮状态，触发该订阅的下发优先级还原。
                if (actionModel.CN_N_PUBLISH_EVENT == 1)
                {
                    // The device driver reads the new priority from Ext1. The master priority is
                    // saved only when the driver returns 0.
                    actionModel.Ext1 = agvPri;//WEBUI传入的优先级
                    int result = _IProtocolAnalysis.workflowToDeviceDriver(actionModel);
                    if (result == 0)
                    {
                        UpdateTaskPri(taskNo, agvPri);
                    }
                }
                else
                {
                    // Without an AGV control node at order 1, nothing is sent and the method
                    // returns code -1 with no message.
                    TN_I_TASK_DTL_ACTION ctrlAction = WorkFlowAction.GetActionNode(taskNo, 1, (int)TaskFlowAction.NoneAction);
                    if (ctrlAction != null && ctrlAction.CN_S_PROGRAM_TYPE == "AGV")
                    {
                        IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
                        List<TN_I_TASK_DTL> list = FindSubTask(query);
                        foreach (TN_I_TASK_DTL item in list)
                        {
                            //ORDERNO = “任务号_子任务序号”
                            string param = "<Req><Order " +
                                "No='" + item.CN_S_SUBTASK_NO + "' " +
                                "IKey='' " +
                                "Pri='" + agvPri + "' " +
                                "/></Req>";
                            HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO(ctrlAction.CN_S_PROGRAM_CODE);
                            if (hao != null)
                            {
                                // A fresh action object is built per sub-task, so each succeed or
                                // fail notice to the driver carries that sub-task's number and
                                // order.
                                actionModel = new TN_I_TASK_DTL_ACTION();
                                actionModel.CN_S_TASK_NO = item.CN_S_TASK_NO;
                                actionModel.CN_N_ORDER = item.CN_N_ORDER;
                                actionModel.Ext1 = agvPri;
                                try
                                {
                                    object result = hao._WebServiceInstance.Invoke("ChangeOrder", new object[] { param });
                                    string message = string.Empty;
                                    // The code is overwritten per sub-task, so the return value
                                    // reflects the last sub-task that replied.
                                    retModel.code = AGVHelper.Instance.AGVXmlResult((string)result, out message);
                                    CMMLog.Info("更改AGV任务优先级接口反馈结果=" + retModel.code + "-errMsg=" + message + ";参数=" + param);
                                    retModel.Data = message;
                                    if (retModel.code == 0)
                                    {
                                        actionModel.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskPirChangedSucceed;
                                        _IProtocolAnalysis.workflowToDeviceDriver(actionModel);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    actionModel.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskPirChangedFaile;
                                    _IProtocolAnalysis.workflowToDeviceDriver(actionModel);
                                    CMMLog.Info("更改AGV任务优先级失败;参数=" + param + ";异常信息=" + ex.Message);
                                    retModel.Data = ex.Message;
                                }
                            }
                        }
                        // The master priority is saved after the loop whatever the AGV replies
                        // were. The local value can therefore differ from what the AGV host holds.
                        UpdateTaskPri(taskNo, agvPri);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in either path, including from creating the protocol analyser,
                // ends here with code -1 and the exception message.
                retModel.code = -1;
                retModel.Data = ex.Message;
                CMMLog.Info("更新任务优先级失败！任务号=" + taskNo + ";改后优先级=" + agvPri);
                CMMLog.Error(ex.Message, ex);
            }
            return retModel;
        }
        //下达一个流程单到DeviceDriver上，让其去启动订阅。
        public StatusEntity ActivationTask(string taskNo)
        {
            // Re-arms a task by setting every sub-task (Multi) and the master back to "未执行", so
            // that DoToAGVTask's filter matches order 1 again.
            StatusEntity retModel = new StatusEntity();
            try
            {
                IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
                UpdateBuilder update = Update.Set("CN_S_STATUS", "未执行");
                bool flag1 = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update, UpdateFlags.Multi);
                bool flag2 = MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update, UpdateFlags.None);
                string reStr = flag1 && flag2 ? "激活成功" : "激活失败！可能原因：MongoDB 操作失败";
                // The code is 0 whenever no exception occurs, even if an update reported failure.
                // The actual outcome is only in the Data text, "激活成功" or the failure message.
                retModel.code = 0;
                retModel.Data = reStr;
            }
            catch (Exception ex)
            {
                retModel.code = -1;
                retModel.Data = ex.Message;
            }
            return retModel;
        }
        /// <summary>
        /// Posts one sub-task to the AGV host as an AddNewOrder request. Returns 0 when the host
        /// accepts it, the host's own code when it rejects it, 99999 when the call throws, and 9999
        /// when no device is configured for code "1".
        /// </summary>
        public int AGVAction(TN_I_TASK_MST mainTask, TN_I_TASK_DTL outDTL, string deviceCode = "")
        {
            int ret = 0;
            if (outDTL != null)
            {
                //Priority, TaskStatus, StartBit, EndBit, StartAGVBit, EndAGVBit, OrderNo  
                StringBuilder sb = new StringBuilder();
                sb.Append("<Req>");
                // TS is always 1 here. For example, priority 3, bits 12 to 40, task T9, order 1
                // gives Pri='3' TS='1' From='12' To='40' No='T9_1' Ext1='1', and this No is what
                // CancelOrder later addresses.
                sb.Append("<Order " +
                    "Pri='" + mainTask.CN_N_PRIORITY.ToString() + "' " +
                    "TS='" + 1 + "' " +
                    "From='" + outDTL.CN_N_START_AGV_BIT.ToString() + "' " +
                    "To='" + outDTL.CN_N_END_AGV_BIT.ToString() + "' " +
                    "No='" + outDTL.CN_S_TASK_NO + "_" + outDTL.CN_N_ORDER + "' " +
                    "Ext1='" + outDTL.CN_N_ORDER.ToString() + "' " +
                    "Ext2='CALLADDAGV' " +
                    " Ext3='' " +
                    "/>");
                sb.Append("</Req>");
                HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
                Console.WriteLine("ready to send task ");
                if (hao != null)
                {
                    try
                    {
                        object result = hao._WebServiceInstance.Invoke("AddNewOrder", new object[] { sb.ToString() });
                        string message = string.Empty;
                        ret = AGVHelper.Instance.AGVXmlResult((string)result, out message);
                        CMMLog.Info("WCS To AGV下达任务状态=" + ret + "！下达数据=" + sb.ToString());
                        // On success only a track entry is written; the sub-task and master
                        // statuses are left unchanged here.
                        if (ret == 0)
                        {
                            //写下达任务成功记录到历史跟踪标，在子任务The2028事件处理，子状态改已推送，主任务状态到已推送
                            WorkFlowAction.TrackLog(outDTL.CN_S_TASK_NO, outDTL.CN_N_ORDER, 0, "已推送");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The two local codes differ, 99999 for a call that threw and 9999 for a
                        // missing device. Callers only test for 0, though, so both count as
                        // failure.
                        ret = 99999;
                        CMMLog.Info("下达任务失败;参数=" + sb.ToString() + ";异常信息=" + ex.Message);
                    }
                }
                else
                {
                    // This is reached only when outDTL is set but no hardware object exists for
                    // code "1".
                    ret = 9999;
                    CMMLog.Info("下达任务失败;ams工作中心未配置agv");
                }
            }
            //AGV模拟运行
            if (AGVHelper.Instance.EnabledAGVTest)
            {
                var HAO = HardwareAccessHelper.Instance.PLCHAOList.FirstOrDefault(p => p.DeviceCode == "AGVWebAPI");
                if (HAO != null)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// 通知搬运公用流程
        /// </summary>
        /// <param name="mainTask"></param>
        /// <param name="subItem"></param>
        /// <param name="timeTrans"></param>
        /// <param name="status"></param>
        /// <param name="formatStatus"></param>
        /// <param name="forkliftNo"></param>
        /// <returns></returns>
        public bool CommTaskSubFlowWork(TN_I_TASK_MST mainTask, TN_I_TASK_DTL subItem, int timeTrans, string status, string formatStatus, string forkliftNo)
        {
            Console.WriteLine("CommTaskSubFlowWork");
            bool ret = true;
            if (subItem != null)
            {
                // The action is built in place with type "AGV", control "1" and program code "1"
                // rather than read from the task's action nodes. With these values the AGV branch
                // below is the one that runs.
                TN_I_TASK_DTL_ACTION actionFlow = new TN_I_TASK_DTL_ACTION() { CN_S_PROGRAM_TYPE = "AGV", CN_C_IS_CONTROL = "1", CN_S_PROGRAM_CODE = "1" };

                int success = 0;
                if (actionFlow.CN_S_PROGRAM_TYPE == "AGV")
                {
                    if (actionFlow.CN_C_IS_CONTROL == "1")
                    {
                        //通知AGV运输
                        IMongoQuery query = Query.EQ("CN_S_TASK_NO", mainTask.CN_S_TASK_NO);
                        if (mainTask.CN_S_TASK_MODEL != "独占模式")
                        {
                            //只有独占模式一次下达全部子任务，其余只下达当前子任务
                            query = Query.And(query, Query.EQ("CN_N_ORDER", subItem.CN_N_ORDER));
                        }
                        List<TN_I_TASK_DTL> list = FindSubTask(query);
                        // Sub-tasks are sent in ascending order. For example, in "独占模式" with
                        // orders 1 to 3, AGVAction runs for 1, then 2, then 3; in "工序模式" only
                        // subItem's own order is sent.
                        foreach (TN_I_TASK_DTL item in list.OrderBy(p => p.CN_N_ORDER))
                        {
                            Console.WriteLine("AGVAction");
                            int reValue = AGVAction(mainTask, item, actionFlow.CN_S_PROGRAM_CODE);
                            // Each 0 from AGVAction counts as a success; any other code sets ret
                            // to false. That false is overridden below if anything succeeded.
                            if (reValue == 0) { success++; CMMLog.Info("AGV下达任务成功！任务号=" + mainTask.CN_S_TASK_NO + ";子任务序号=" + subItem.CN_N_ORDER + ";状态=" + formatStatus); }
                            else { ret = false; }
                        }
                    }
                }
                else if (actionFlow.CN_S_PROGRAM_TYPE == "AMS")
                {
                    if (actionFlow.CN_C_IS_CONTROL == "1")
                    {
                        HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO(actionFlow.CN_S_PROGRAM_CODE);
                        if (hao != null)
                        {
                            string jsonStr = "{\"ForkliftNo\":\"" + forkliftNo + "\",\"TaskNo\":\"" + mainTask.CN_S_TASK_NO + "\",\"OrderIndex\":\"" + subItem.CN_N_ORDER.ToString() + "\",\"TaskStatus\":\"" + status + "\",\"Success\":\"true\",\"ErrorMsg\":\"\"}";
                            hao._WebApiClientInstance.GetWebRequest(hao._WebApiClientInstance.WebApiUrl + "SetStatus?jsonData=" + jsonStr, "application/x-www-form-urlencoded");
                            success++;
                        }
                    }
                }
                else //目前搬运只允许下达SFC
                {
                    IProtocolAnalysis _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
                    int reValue = _IProtocolAnalysis.workflowToDeviceDriver(actionFlow);
                    if (reValue == 0)
                        success++;
                    else
                        ret = false;
                }
                // The result is true when at least one sub-task was accepted. For example, if one
                // of three sends succeeds the result is true, and if the query matched no sub-task
                // it is false.
                ret = success > 0 ? true : false;
            }
            return ret;
        }
        /// <summary>
        /// Writes the occupancy of line-side storage locations. Each item is matched on
        /// CN_S_GOODS_NO, and the method returns true only when every item's update reported
        /// success. An empty list returns false.
        /// </summary>
        public bool UpdateLineEdgeStorehouse(List<H883.TN_Storage> list)
        {
            bool ret = false;
            int success = 0;
            IMongoQuery query;
            UpdateBuilder update;
            var sendList = new List<H883.TN_Call_Storage>();
            foreach (H883.TN_Storage item in list)
            {
                query = Query.EQ("CN_S_GOODS_NO", item.Number);
                // Only the exact string "0" maps to "无货"; every other value, null included, maps
                // to "有货".
                update = Update.Set("CN_S_STATUS", item.Status == "0" ? "无货" : "有货");
                bool flag = MongoDBSingleton.Instance.Update<CY001.TN_STORAGE>(query, update);
                if (flag)
                {
                    success++;
                    sendList.Add(new H883.TN_Call_Storage() { StorageNO = item.Number, Status = item.Status });
                }
            }
            if (sendList.Count > 0)
            {
                string jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(sendList);

                // All items must succeed. For example, with four items of which three updated,
                // success is 3, not equal to 4, so the result is false.
                if (list.Count == success)
                    ret = true;
            }
            return ret;
        }

        /// <summary>
        /// 实际就是重置订单状态为待推送。
        /// </summary>
        /// <param name="outMstList"></param>
        /// <returns></returns>
        public bool UpdateTASKOUTMST(List<TN_I_TASK_MST> outMstList)
        {
            // An item counts as done when its update call returns without throwing; the update's
            // boolean result is not examined. An empty list gives 0 == 0 and therefore true.
            bool isCorrect = false;
            IMongoQuery query = null;
            UpdateBuilder update = null;
            int upMstCount = 0;
            foreach (TN_I_TASK_MST item in outMstList)
            {
                try
                {
                    query = Query.EQ("CN_S_TASK_NO", item.CN_S_TASK_NO);
                    update = Update.Set("CN_S_STATUS", "待推送");
                    MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update);
                    upMstCount++;
                }
                catch
                {
                }
            }
            if (upMstCount == outMstList.Count)
                isCorrect = true;
            return isCorrect;
        }

        public bool UnlockGoodsAllocation(string goodsCode, int ilock)
        {
            // Writes whatever ilock is given to CN_I_ISLOCK on the storage location matched by
            // goods code. The same call can set the lock as well as clear it.
            IMongoQuery query = Query.EQ("CN_S_GOODS_CODE", goodsCode);
            UpdateBuilder update = Update.Set("CN_I_ISLOCK", ilock);
            return MongoDBSingleton.Instance.Update<CY001.TN_STORAGE>(query, update);
        }
        public CY001.TN_STORAGE FindSTORAGE(string goodsCode)
        {
            IMongoQuery query = Query.EQ("CN_S_GOODS_CODE", goodsCode);
            return MongoDBSingleton.Instance.FindOne<CY001.TN_STORAGE>(query, typeof(CY001.TN_STORAGE).Name);
        }
        public bool CallStartTask(string taskNo, string subFlowNo, string state, string formatStatus, string forkliftNo)
        {
            bool flag = false;
            // subFlowNo must parse as an int, otherwise int.Parse throws a FormatException to the
            // caller. The same applies to state further down.
            IMongoQuery query = Query.And(new IMongoQuery[]{
                    Query.EQ("CN_S_TASK_NO", taskNo),
                    Query.EQ("CN_N_ORDER", int.Parse(subFlowNo))
                   });
            TN_I_TASK_DTL dtl = MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL>(query, typeof(TN_I_TASK_DTL).Name);
            if (dtl != null)
            {
                Console.WriteLine("taskNo=" + taskNo);
                TN_I_TASK_MST main = FindTask(taskNo);
                // state is parsed and passed as timeTrans, and also passed unparsed as status. In
                // "独占模式" CommTaskSubFlowWork sends every sub-task of the task again, not only dtl.
                bool ret = CommTaskSubFlowWork(main, dtl, int.Parse(state), state, formatStatus, forkliftNo);
                if (ret)
                {
                    query = Query.And(new IMongoQuery[]{
                        Query.EQ("CN_S_TASK_NO", taskNo),
                    Query.EQ("CN_N_ORDER", int.Parse(subFlowNo))
                   });
                    // Statuses change only after the dispatch succeeded. The sub-task and the
                    // master both receive formatStatus.
                    UpdateBuilder update = Update.Set("CN_S_STATUS", formatStatus);
                    bool flag1 = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update);

                    query = Query.EQ("CN_S_TASK_NO", taskNo);
                    // The start time is stored as the text of DateTime.Now.ToString(), so its
                    // format follows the current culture. The forklift number is stored on the
                    // master only.
                    update = Update.Set("CN_S_STATUS", formatStatus).Set("CN_DT_START_WORKING", DateTime.Now.ToString()).Set("CN_S_ForkliftNo", forkliftNo);

                    bool flag2 = MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update);
                    flag = flag1 && flag2;

                    //跟踪日志
                    WorkFlowAction.TrackLog(taskNo, int.Parse(subFlowNo), int.Parse(state), formatStatus);
                }
            }
            return flag;
        }
        /// <summary>
        /// 已推送->任务开始任务中的时候
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="subFlowNo"></param>
        /// <param name="state"></param>
        /// <param name="formatStatus"></param>
        /// <param name="forkliftNo"></param>
        /// <returns></returns>
        public bool CallChangeTaskStatus(string taskNo, string subFlowNo, string state, string formatStatus, string forkliftNo)
        {
            // Forwards a status change to the device named by the action node whose code equals
            // state. The JSON is posted to that device's WebApiUrl as a SetStatus query string,
            // and the sub-task status is set to formatStatus. The master is not updated.
            bool flag = false;
            IMongoQuery query = Query.And(new IMongoQuery[]{
                    Query.EQ("CN_S_TASK_NO", taskNo),
                    Query.EQ("CN_N_ORDER", int.Parse(subFlowNo))
                   });
            TN_I_TASK_DTL dtl = MongoDBSingleton.Instance.FindOne<TN_I_TASK_DTL>(query, typeof(TN_I_TASK_DTL).Name);
            if (dtl != null)
            {
                //查出该流程信息
                TN_I_TASK_DTL_ACTION actionModel = WorkFlowAction.GetActionNode(taskNo, int.Parse(subFlowNo), int.Parse(state));
                if (actionModel != null)
                {
                    // The track entry is written as soon as the action node exists, even if the
                    // device or its web client is missing and the method then returns false.
                    WorkFlowAction.TrackLog(taskNo, int.Parse(subFlowNo), int.Parse(state), formatStatus);
                    HardwareAccessObject hao = HardwareAccessHelper.Instance.PLCHAOList.FirstOrDefault(p => p.DeviceCode == actionModel.CN_S_PROGRAM_CODE);
                    if (hao != null)
                    {
                        // For example, forklift "F2", task "T1", order "1" and state "3" give
                        // {"ForkliftNo":"F2","TaskNo":"T1","OrderIndex":"1","TaskStatus":"3","Success":"true","ErrorMsg":""}.
                        // The JSON is placed in the URL as built, without encoding.
                        string jsonStr = "{\"ForkliftNo\":\"" + forkliftNo + "\",\"TaskNo\":\"" + taskNo + "\",\"OrderIndex\":\"" + subFlowNo + "\",\"TaskStatus\":\"" + state + "\",\"Success\":\"true\",\"ErrorMsg\":\"\"}";
                        if (hao._WebApiClientInstance != null)
                        {
                            hao._WebApiClientInstance.GetWebRequest(hao._WebApiClientInstance.WebApiUrl + "SetStatus?jsonData=" + jsonStr, "application/x-www-form-urlencoded");
                            UpdateBuilder update = Update.Set("CN_S_STATUS", formatStatus);
                            // This reuses the task plus order filter from the start of the method,
                            // so only this sub-task changes. The SetStatus reply is not examined
                            // before the status is written.
                            flag = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update);
                        }
                    }
                }
            }
            return flag;
        }
        public bool CallCompleteTask(string taskNo, string subFlowNo, string state, string formatStatus, string forkliftNo)
        {
            bool flag = false;
            TN_I_TASK_MST main = FindTask(taskNo);
            if (main != null)
            {
                IMongoQuery query = Query.And(new IMongoQuery[]{
                    Query.EQ("CN_S_TASK_NO", main.CN_S_TASK_NO),
                    Query.EQ("CN_N_ORDER", int.Parse(subFlowNo))
                   });
                TN_I_TASK_DTL subTask1 = FindOneSubTask(query);
                // A sub-task already marked "挂起成功" by a suspend through CancelTask is not
                // completed, and false is returned.
                if (subTask1 != null && subTask1.CN_S_STATUS != "挂起成功")
                {
                    query = Query.And(new IMongoQuery[]{
                     Query.EQ("CN_S_TASK_NO", main.CN_S_TASK_NO),
                     Query.EQ("CN_N_ORDER", int.Parse(subFlowNo))
                         });
                    UpdateBuilder update = Update.Set("CN_S_STATUS", formatStatus);
                    bool flag1 = MongoDBSingleton.Instance.Update<TN_I_TASK_DTL>(query, update);

                    bool flag2 = true;

                    query = Query.And(new IMongoQuery[]{
                        Query.EQ("CN_S_TASK_NO", main.CN_S_TASK_NO),
                        Query.EQ("CN_N_ORDER", int.Parse(subFlowNo)+1)
                     });
                    // The next step is looked up as order + 1. For example, finishing order 2 of 3
                    // finds order 3, while finishing order 3 finds nothing and closes the task.
                    TN_I_TASK_DTL subTask2 = FindOneSubTask(query);
                    if (subTask2 == null)
                    {
                        query = Query.EQ("CN_S_TASK_NO", taskNo);

                        update = Update.Set("CN_S_STATUS", "已完成").Set("CN_DT_END_WORKING", DateTime.Now.ToString());
                        // The master is set to "已完成" with an end time. DeleteTask then removes the
                        // master and its sub-task, action, track-log and command rows by task
                        // number.
                        flag2 = MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(query, update);

                        DeleteTask(taskNo);


                    }
                    else
                    {
                        // The next sub-task starts automatically only when its CN_N_STARTUP_COND
                        // is 1 and the task is in "工序模式". Its dispatch result is ignored, and its
                        // status is not updated here.
                        if (subTask2.CN_N_STARTUP_COND == 1 && main.CN_S_TASK_MODEL == "工序模式")
                        {
                            CommTaskSubFlowWork(main, subTask2, (int)TaskFlowAction.TaskExecuting, "", "已推送", forkliftNo);
                        }
                    }


                    // When a next step exists, flag2 stays true, so the result depends only on the
                    // current sub-task's update.
                    flag = flag1 && flag2;

                }
            }
            return flag;
        }

        /// <summary>
        /// 优先级修改
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="agvPri"></param>
        public void WebUIUpdateTaskPri(string taskNo, string agvPri)
        {
            // The new Task is started on the thread pool and the method returns at once. The
            // caller gets no result, and failures are only logged inside
            // WebUIUpdateTaskPriAsynEvent.
            Task task1 = new Task(() => WebUIUpdateTaskPriAsynEvent(taskNo, agvPri));
            task1.Start();
        }
        /// <summary>
        /// 优先级异步修改
        /// </summary>
        /// <param name="taskNo"></param>
        /// <param name="agvPri"></param>
        public void WebUIUpdateTaskPriAsynEvent(string taskNo, string agvPri)
        {
            // retModel is local and is only logged. The flow first announces TaskPirChanged for
            // order 1, with the new priority in Ext1, to the device driver, and sends ChangeOrder
            // only when the driver returns 0.
            StatusEntity retModel = new StatusEntity();
            retModel.code = -1;
            try
            {
                IProtocolAnalysis _IProtocolAnalysis = Factroy.DataAccess.CreateProtocolAnalysis();
                TN_I_TASK_MST main = FindTask(taskNo);
                if (main != null)
                {
                    TN_I_TASK_DTL_ACTION ctrlAction = new TN_I_TASK_DTL_ACTION() { CN_S_PROGRAM_TYPE = "AGV", CN_S_PROGRAM_CODE = "1" };
                    ctrlAction.CN_S_TASK_NO = taskNo;
                    ctrlAction.CN_N_ORDER = 1;
                    ctrlAction.Ext1 = agvPri;
                    ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskPirChanged;
                    if (_IProtocolAnalysis.workflowToDeviceDriver(ctrlAction) == 0)
                    {
                        // Only sub-task 1 is addressed. For example, task T7 with priority 9 gives
                        // <Req><Order No='T7_1' IKey='' Pri='9' /></Req>.
                        string param = "<Req><Order " +
                           "No='" + taskNo + "_" + 1 + "' " +
                           "IKey='' " +
                           "Pri='" + agvPri + "' " +
                           "/></Req>";
                        HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO(ctrlAction.CN_S_PROGRAM_CODE);
                        if (hao != null)
                        {
                            try
                            {
                                object result = hao._WebServiceInstance.Invoke("ChangeOrder", new object[] { param });
                                string message = string.Empty;
                                retModel.code = AGVHelper.Instance.AGVXmlResult((string)result, out message);
                                CMMLog.Info("AMS->AGV ChangeOrder;param=" + param + ";code=" + retModel.code + ";errMsg=" + message);
                                retModel.Data = message;
                                // Codes other than 0 and 60050 are only logged. No succeed or fail
                                // notice is sent and the master priority is not saved.
                                if (retModel.code == 0 || retModel.code == 60050)
                                {
                                    //不管是否已经下达，都退优先级改变成功
                                    ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskPirChangedSucceed;
                                    _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
                                    UpdateTaskPri(taskNo, agvPri);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed call is reported to the driver as TaskPirChangedFaile,
                                // so the driver hears about a failure only in the exception case.
                                ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskPirChangedFaile;
                                _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
                                CMMLog.Info("AMS->AGV ChangeOrder;param=" + param + ";err=" + ex.Message);
                                retModel.Data = ex.Message;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CMMLog.Error("更新任务优先级失败！" + ex.StackTrace + "任务号=" + taskNo + ";改后优先级=" + agvPri);
            }
        }



        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="taskNo"></param>
        public void WebUICancelTaskInfo(string taskNo)
        {
            // Runs the cancel on the thread pool; the caller gets no result.
            Task task1 = new Task(() => WebUICancelTaskInfoAsynEvent(taskNo));
            task1.Start();
        }
        /// <summary>
        /// Announces a cancel request with order 0 to the device driver. Only when the driver
        /// returns 0, and no track entry exists for (task, 0, TaskCancelReq), does it send a forced
        /// CancelOrder to device "1" for each sub-task.
        /// </summary>
        public void WebUICancelTaskInfoAsynEvent(string taskNo)
        {
            try
            {
                StatusEntity retModel = new StatusEntity();
                IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
                TN_I_TASK_DTL_ACTION ctrlAction = new TN_I_TASK_DTL_ACTION();
                IProtocolAnalysis _IProtocolAnalysis = Factroy.DataAccess.CreateProtocolAnalysis();
                ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskCancelReq;
                ctrlAction.CN_S_TASK_NO = taskNo;
                ctrlAction.CN_N_ORDER = 0;
                if (_IProtocolAnalysis.workflowToDeviceDriver(ctrlAction) == 0)
                {
                    // A track entry with order 0 and code TaskCancelReq makes the cancel stop
                    // here. Sub-tasks get CancelOrder only when no such entry is found.
                    if (!WorkFlowAction.ExistsTrackLogs(taskNo, 0, (int)TaskFlowAction.TaskCancelReq))
                    {
                        Console.WriteLine("AMS->AGV CancelOrder begin,request from ams ,see in tracklog;taskNo=" + taskNo);

                        List<TN_I_TASK_DTL> list = FindSubTask(query);
                        foreach (TN_I_TASK_DTL subTask in list)
                        {
                            TN_I_TASK_DTL_ACTION actionModel = new TN_I_TASK_DTL_ACTION() { CN_S_PROGRAM_TYPE = "AGV", CN_S_PROGRAM_CODE = "AGV" };
                            //需要查找停止任务要发生的目的设备。
                            if (actionModel != null && actionModel.CN_S_PROGRAM_TYPE == "AGV")
                            {
                                //ORDERNO = “任务号_子任务序号”
                                string param = "<Req><Order " +
                                    "No='" + subTask.CN_S_TASK_NO + "_" + subTask.CN_N_ORDER + "' " +
                                    "IKey='' " +
                                    "IsForce='1' " +
                                    "/></Req>";
                                HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
                                if (hao != null)
                                {
                                    //AGV下达取消
                                    ctrlAction = new TN_I_TASK_DTL_ACTION();
                                    ctrlAction.CN_S_TASK_NO = subTask.CN_S_TASK_NO;
                                    ctrlAction.CN_N_ORDER = subTask.CN_N_ORDER;
                                    try
                                    {
                                        object result = hao._WebServiceInstance.Invoke("CancelOrder", new object[] { param });
                                        string message = string.Empty;
                                        retModel.code = AGVHelper.Instance.AGVXmlResult((string)result, out message);
                                        retModel.Data = message;
                                        CMMLog.Info("AMS->AGV CancelOrder;param=" + param + ";code=" + retModel.code + ";errMsg=" + message);
                                        // Only reply code 60050 triggers a follow-up. A reply of 0
                                        // or any other code is logged and nothing more is sent to
                                        // the driver.
                                        if (retModel.code == 60050)
                                        {
                                            ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskCancelReq;
                                            // The follow-up notice always carries order 1,
                                            // whichever sub-task produced the 60050 reply.
                                            ctrlAction.CN_N_ORDER = 1;
                                            _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        CMMLog.Info("AMS->AGV CancelOrder;param=" + param + ";err=" + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    CMMLog.Info("AMS->AGV CancelOrder fail,no request from ams;taskNo=" + taskNo);
                }
            }
            catch (Exception ex)
            {
                // The inner exception message is printed to the console, because the log line
                // below records only the outer message and stack trace.
                if (ex.InnerException != null)
                    Console.WriteLine(ex.InnerException.Message);
                CMMLog.Error("WebUICancelTaskInfoAsynEvent;taskNo=" + taskNo + "----" + ex.StackTrace + ";err=" + ex.Message);
            }
        }



        public void WebUIAGVExCompleteTask(string taskNo)
        {
            // Runs the forced completion on the thread pool; the caller gets no result.
            Task task1 = new Task(() => WebUIAGVExCompleteTaskAsynEvent(taskNo));
            task1.Start();
        }
        //覆写任务到AGV收到外部完成反馈
        public void WebUIAGVExReportTaskAsynEvent(string taskNo,string agvNo)
        {
                // Despite its name this runs synchronously and has no try block, so any exception
                // from creating the analyser or from the driver call reaches the caller. It sends
                // one TaskExReportFromAGVRespos notice for order 1 carrying the AGV number.
                TN_I_TASK_DTL_ACTION ctrlAction = new TN_I_TASK_DTL_ACTION();
                IProtocolAnalysis _IProtocolAnalysis = Factroy.DataAccess.CreateProtocolAnalysis();
                ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskExReportFromAGVRespos;
                ctrlAction.CN_S_TASK_NO = taskNo;
                ctrlAction.CN_N_ORDER = 1;//子任务序号
                  ctrlAction.CN_S_DEVICE_CODE =agvNo ;//AGV车号
             _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
        }
        /// <summary>
        /// Forces a task to completion in three steps. The master is marked "强制完成中", the driver is
        /// told TaskEXComplete for order 1, and then each sub-task is sent to device "1". The
        /// outcome of each send is reported as AGVTaskExSucceed or AGVTaskExFaild.
        /// </summary>
        public void WebUIAGVExCompleteTaskAsynEvent(string taskNo)
        {
            try
            {
                StatusEntity retModel = new StatusEntity();
                IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
                // The status is written before any AGV call, and nothing in this method changes it
                // afterwards, even when every send fails.
                UpdateTask(taskNo, "强制完成中");
                TN_I_TASK_DTL_ACTION ctrlAction = new TN_I_TASK_DTL_ACTION();
                IProtocolAnalysis _IProtocolAnalysis = Factroy.DataAccess.CreateProtocolAnalysis();
                ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskEXComplete;
                ctrlAction.CN_S_TASK_NO = taskNo;
                ctrlAction.CN_N_ORDER = 1;//子任务序号
                _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
                List<TN_I_TASK_DTL> list = FindSubTask(query);
                foreach (TN_I_TASK_DTL subTask in list)
                {
                    Console.WriteLine("AGVExCompleteTask==" + subTask.CN_S_TASK_NO + ";" + subTask.CN_N_ORDER);
                    Console.WriteLine("AGVExCompleteTask");
                    //ORDERNO = “任务号_子任务序号”
                    string param = "<Req><Order " +
                        "No='" + subTask.CN_S_TASK_NO + "_" + subTask.CN_N_ORDER + "' " +
                        "IKey='' " +
                        "IsForce='1' " +
                        "/></Req>";
                    HardwareAccessObject hao = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
                    if (hao != null)
                    {
                        CMMLog.Info("AGVExCompleteTask begin " + param);
                        //AGV下达完成
                        ctrlAction = new TN_I_TASK_DTL_ACTION();
                        ctrlAction.CN_S_TASK_NO = subTask.CN_S_TASK_NO;
                        ctrlAction.CN_N_ORDER = subTask.CN_N_ORDER;
                        try
                        {
                            // Forced completion is sent as the same forced CancelOrder request
                            // that cancellation uses; what differs is the driver notices sent
                            // around it.
                            object result = hao._WebServiceInstance.Invoke("CancelOrder", new object[] { param });
                            string message = string.Empty;
                            retModel.code = AGVHelper.Instance.AGVXmlResult((string)result, out message);
                            retModel.Data = message;//收到错误码字典定义描述
                            CMMLog.Info("强制完成任务指令发送;参数=" + param + ";AGV反馈结果=" + message);
                            CMMLog.Info("AGVExCompleteTask end");
                            // As in the priority change, both 0 and 60050 count as success. Other
                            // codes produce neither a succeed nor a fail notice.
                            if (retModel.code == 0 || retModel.code == 60050)
                            {
                                ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.AGVTaskExSucceed;
                                _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
                            }
                        }
                        catch (Exception ex)
                        {
                            ctrlAction.CN_N_ACTION_CODE = (int)TaskFlowAction.AGVTaskExFaild;
                            _IProtocolAnalysis.workflowToDeviceDriver(ctrlAction);
                            CMMLog.Info("强制完成任务失败;参数=" + param + ";异常信息=" + ex.Message);
                        }
                    }
                    else
                    {
                        // With no device for code "1", this sub-task gets no request and no driver
                        // notice; only the console and log lines are written.
                        Console.WriteLine("ts not set 1");
                        CMMLog.Info("AGVExCompleteTask end " + param);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-sub-task try, including from UpdateTask or the
                // first driver notice, stops the whole loop and is only logged.
                CMMLog.Error("WebUIAGVExCompleteTaskAsynEvent;taskNo=" + taskNo + "----" + ex.StackTrace + ";异常信息=" + ex.Message);
            }
        }
    }
}
