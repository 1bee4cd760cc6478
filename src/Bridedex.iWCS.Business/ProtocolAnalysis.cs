/*
 * Handles AGV task-control requests that arrive as JSON strings. Each public method parses a
 * Model.H883.TN_AGV and then either delegates to ICallTaskProcessing or builds
 * TN_I_TASK_DTL_ACTION records for IProtocolAnalysis.workflowToDeviceDriver. Cancel and
 * force-complete first mark the whole task, then walk its subtasks. For each AGV-type subtask they
 * send a forced CancelOrder XML request to that AGV's web service and report the outcome as a
 * further workflow action. Status reports from AGVs are processed on a background task. A single
 * shared instance is exposed through Instance, but the request methods create their own
 * IProtocolAnalysis from DataAccess rather than using the field Initialize sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridedex.iWCS.Model;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Common;
using Bridedex.iWCS.DeviceDriver;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Bridedex.iWCS.Interface;
using Bridedex.iWCS.Factroy;
using ServiceStack;
using ServiceStack.Text;
namespace Bridedex.iWCS.Business
{
    /// <summary>
    /// 协议解析
    /// </summary>
    public class ProtocolAnalysis
    {
        /// <summary>
        /// Created when the class is first used; because the constructor is private, this is the
        /// only instance.
        /// </summary>
        private static readonly ProtocolAnalysis instance = new ProtocolAnalysis();
        //调度逻辑接口
        private IProtocolAnalysis _IProtocolAnalysis { get; set; }

        public Model.H883.TN_AGV _TN_AGV = new Model.H883.TN_AGV();

        /// <summary>
        /// Shared helper for task status updates, subtask lookups and delegated task operations,
        /// used by most request methods below.
        /// </summary>
        private ICallTaskProcessing iCallTask = new ICallTaskProcessing();

        CommandEq commandEq = new CommandEq();

        public Logger _Logger = new Logger();

        private ProtocolAnalysis()
        {
        }
        
        public static ProtocolAnalysis Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Sets the _IProtocolAnalysis field from DataAccess; the request methods in this class do
        /// not read that field.
        /// </summary>
        public void Initialize()
        {
            _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
        }

        /// <summary>
        /// AGV目的位置变更
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StatusEntity ChangeTaskTargetBit(string parameters)
        {
            // Only the empty string is rejected. TN_S_AGV_SUBFLOWNO must be numeric, because
            // int.Parse throws on anything else.
            if (parameters != "")
            {
                StatusEntity se = new StatusEntity();
                Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                // Looks up the existing action node for this task and subflow under action code
                // 1021, then copies the new target values Ext1 and Ext2 onto it before handing it
                // to the driver.
                TN_I_TASK_DTL_ACTION _TN_I_TASK_DTL_ACTION = WorkFlowAction.GetActionNode(_TN_AGV.TN_S_AGV_TASKNO, int.Parse(_TN_AGV.TN_S_AGV_SUBFLOWNO), 1021);
                IProtocolAnalysis _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
                _TN_I_TASK_DTL_ACTION.Ext1 = _TN_AGV.Ext1;
                _TN_I_TASK_DTL_ACTION.Ext2 = _TN_AGV.Ext2;
                int result = _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                // The task record is changed only when the driver returns 0. The same default
                // StatusEntity is returned whatever the driver's result.
                if (result == 0)
                {
                    iCallTask.ChangeTaskTargetBit(_TN_AGV.TN_S_AGV_TASKNO, int.Parse(_TN_AGV.TN_S_AGV_SUBFLOWNO), _TN_AGV.Ext1, _TN_AGV.Ext2);
                    CMMLog.Info("【任务目的位置变更成功】;任务号=" + _TN_AGV.TN_S_AGV_TASKNO + ";序号=" + _TN_AGV.TN_S_AGV_SUBFLOWNO);
                }
                return se;
            }
            else
            {
                return new StatusEntity { code = -1, Data = "参数为空" };
            }
        }
        /// <summary>
        /// AGV取消任务
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StatusEntity AGVCancelTask(string parameters)
        {
            if (parameters != "")
            {
                StatusEntity se = new StatusEntity();
                Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                if (_TN_AGV != null)
                {
                    // Matches every subtask of this task number; FindSubTask uses it below.
                    IMongoQuery mq = Query.EQ("CN_S_TASK_NO", _TN_AGV.TN_S_AGV_TASKNO);
                    // The task is marked as being deleted, and a task-level TaskCancelReq with
                    // order 0 goes to the driver before any subtask is handled.
                    iCallTask.UpdateTask(_TN_AGV.TN_S_AGV_TASKNO, "删除中");
                    TN_I_TASK_DTL_ACTION _TN_I_TASK_DTL_ACTION = new TN_I_TASK_DTL_ACTION();
                    _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskCancelReq;
                    _TN_I_TASK_DTL_ACTION.CN_S_TASK_NO = _TN_AGV.TN_S_AGV_TASKNO;
                    _TN_I_TASK_DTL_ACTION.CN_N_ORDER = 0;

                    IProtocolAnalysis _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
                    _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);

                    List<TN_I_TASK_DTL> taskDTLList = iCallTask.FindSubTask(mq);
                    CMMLog.Info("taskDTLList=" + taskDTLList.Count);
                    foreach (TN_I_TASK_DTL _TN_I_TASK_DTL in taskDTLList)
                    {
                      
                        // Only subtasks whose action node has program type AGV get a cancel
                        // request. The node's program code selects which configured AGV device
                        // receives it.
                        TN_I_TASK_DTL_ACTION task_DTL_ACTION = WorkFlowAction.GetActionNode(_TN_I_TASK_DTL.CN_S_TASK_NO, _TN_I_TASK_DTL.CN_N_ORDER, (int)TaskFlowAction.NoneAction);
                        if (task_DTL_ACTION!=null&& task_DTL_ACTION.CN_S_PROGRAM_TYPE == "AGV")
                        {
                            // Order No joins the task number and the subtask order, so task T100
                            // with order 2 gives No='T100_2'. IsForce='1' is sent on every
                            // request.
                            string parameterAGV = "<Req><Order No='" + _TN_I_TASK_DTL.CN_S_TASK_NO + "_" + _TN_I_TASK_DTL.CN_N_ORDER + "' IKey='' IsForce='1' /></Req>";  
                            //AGV调度XML指令
                            HardwareAccessObject _AGVHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO(task_DTL_ACTION.CN_S_PROGRAM_CODE);
                            if (_AGVHAO!=null)
                            {
                                // A fresh action object per subtask, holding its task number and
                                // order, so the result actions below refer to this subtask only.
                                _TN_I_TASK_DTL_ACTION = new TN_I_TASK_DTL_ACTION();
                                _TN_I_TASK_DTL_ACTION.CN_S_TASK_NO = _TN_I_TASK_DTL.CN_S_TASK_NO;
                                _TN_I_TASK_DTL_ACTION.CN_N_ORDER = _TN_I_TASK_DTL.CN_N_ORDER;
                                try
                                {
                                    object objAGV = _AGVHAO._WebServiceInstance.Invoke("CancelOrder", new object[] { parameterAGV });
                                    string reDesc = string.Empty;
                                    // AGVXmlResult turns the reply into a numeric code and a
                                    // message. The se object is reused for every subtask, so the
                                    // values set here only feed the log line and the branches.
                                    se.code = AGVWebService.AGVHelper.Instance.AGVXmlResult(objAGV.ToString(), out reDesc);
                                    if (se.code == 60050||se.code==0)//60050是AGV反馈任务不存在，也需要调用AMS动作完成；
                                    {
                                        _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskCancelReq;
                                        _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                                    }
                                    se.Data = reDesc;
                                    CMMLog.Info("AMS->AGV取消任务指令发送;参数=" + parameterAGV + ";AGV反馈结果errCode=" + se.code + ";errMsg=" + reDesc);
                                    // For code 0 or 60050, the subtask has already received
                                    // TaskCancelReq above; action code 71 now follows on the same
                                    // object, so two actions go out in that order. Any other code
                                    // sends neither.
                                    if (se.code == 0 || se.code == 60050)
                                    {
                                        _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = 71;
                                        _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception from the call or from reading the reply
                                    // reports action code 72 for this subtask. This includes a
                                    // null reply, since objAGV.ToString() throws on null. The loop
                                    // then continues with the next subtask.
                                    _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = 72;
                                    _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                                    CMMLog.Info("AMS->AGV取消任务指令发送异常;参数=" + parameterAGV+ ";异常信息="+ex.Message);
                                }
                            }
                        }
                    }
                    // The overall result is set to success after the loop whatever each AGV
                    // replied; per-subtask outcomes survive only in the log and in the workflow
                    // actions.
                    se.code = 0;
                    se.Data = "";
                }
                else
                {
                    // Reached when the JSON deserialises to null.
                    se.code = -1;
                    se.Data = " Data is null";
                }
                return se;
            }
            else
            {
                return new StatusEntity { code = -1, Data = "参数为空" };
            }

        }

        /// <summary>
        /// AGV强制完成任务
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StatusEntity AGVExCompleteTask(string parameters)
        {
            // Unlike the other request methods, one StatusEntity is built up front and returned
            // from a single exit point.
            StatusEntity se = new StatusEntity();
            if (parameters != "")
            {
                Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                if (_TN_AGV !=null)
                {
                    //更新AMS任务表的状态为：强制完成中
                    IMongoQuery mq = Query.EQ("CN_S_TASK_NO", _TN_AGV.TN_S_AGV_TASKNO);
                    // The task is marked as being force-completed, and a task-level TaskEXComplete
                    // with order 0 is sent before the subtasks are handled.
                    iCallTask.UpdateTask(_TN_AGV.TN_S_AGV_TASKNO, "强制完成中");
                    TN_I_TASK_DTL_ACTION _TN_I_TASK_DTL_ACTION = new TN_I_TASK_DTL_ACTION();
                    _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = (int)TaskFlowAction.TaskEXComplete;
                    _TN_I_TASK_DTL_ACTION.CN_S_TASK_NO = _TN_AGV.TN_S_AGV_TASKNO;
                    _TN_I_TASK_DTL_ACTION.CN_N_ORDER = 0;
                    IProtocolAnalysis _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
                    _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);

                    List<TN_I_TASK_DTL> taskDTLList = iCallTask.FindSubTask(mq);
                    foreach (TN_I_TASK_DTL _TN_I_TASK_DTL in taskDTLList)
                    {
                        CMMLog.Info("AGVExCompleteTask=="+ _TN_I_TASK_DTL.CN_S_TASK_NO+";"+ _TN_I_TASK_DTL.CN_N_ORDER);
                        TN_I_TASK_DTL_ACTION task_DTL_ACTION = WorkFlowAction.GetActionNode(_TN_I_TASK_DTL.CN_S_TASK_NO, _TN_I_TASK_DTL.CN_N_ORDER, (int)TaskFlowAction.NoneAction);
                        if (task_DTL_ACTION!=null&& task_DTL_ACTION.CN_S_PROGRAM_TYPE == "AGV")
                        {
                            CMMLog.Info("AGVExCompleteTask==22222222222");
                            string parameterAGV = "<Req><Order No='" + _TN_I_TASK_DTL.CN_S_TASK_NO + "_" + _TN_I_TASK_DTL.CN_N_ORDER + "' IKey='' IsForce='1' /></Req>";  //AGV调度XML指令
                            HardwareAccessObject _AGVHAO = HardwareAccessHelper.Instance.GetEquipmentsHAO(task_DTL_ACTION.CN_S_PROGRAM_CODE);
                            if (_AGVHAO!=null)
                            {
                                // Reuses the header action object and overwrites its task number
                                // and order for each subtask. Its action code stays
                                // TaskEXComplete, or whatever the previous subtask set, until a
                                // branch below assigns a new one.
                                _TN_I_TASK_DTL_ACTION.CN_S_TASK_NO = _TN_I_TASK_DTL.CN_S_TASK_NO;
                                _TN_I_TASK_DTL_ACTION.CN_N_ORDER = _TN_I_TASK_DTL.CN_N_ORDER;
                                try
                                {
                                    // Sends the same forced CancelOrder request as cancellation.
                                    // Only the reported actions differ: AGVTaskExSucceed on code 0
                                    // or 60050, and AGVTaskExFaild on an exception.
                                    object objAGV = _AGVHAO._WebServiceInstance.Invoke("CancelOrder", new object[] { parameterAGV });
                                    string reDesc = string.Empty;
                                    se.code = AGVWebService.AGVHelper.Instance.AGVXmlResult(objAGV.ToString(), out reDesc);
                                    se.Data = reDesc;
                                    CMMLog.Info("强制完成任务指令发送;参数=" + parameterAGV + ";AGV反馈结果=" + reDesc);
                                    CMMLog.Info("AGVExCompleteTask==3333333333333");
                                    if (se.code == 0 || se.code == 60050)//0是反馈成功，60050是AGV反馈任务不存在；
                                    {
                                        // Any other reply code reports no action for this subtask.
                                        _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = (int)TaskFlowAction.AGVTaskExSucceed;
                                        _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = (int)TaskFlowAction.AGVTaskExFaild;
                                    _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                                    CMMLog.Info("强制完成任务失败;参数=" + parameterAGV + ";异常信息=" + ex.Message);
                                }
                            }
                        }
                    }
                    // As in cancellation, the final result is success once all subtasks are
                    // processed.
                    se.code = 0;
                    se.Data = "";
                }
                else
                {
                    se.code = -1;
                    se.Data = " Data is null";
                }
            }
            else
            {
                se.code = -1;
                se.Data = "参数为空";
            }
            return se;
        }

        /// <summary>
        /// AGV挂起任务
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StatusEntity AGVHangUPTask(string parameters)
        {
            if (parameters != "")
            {
                Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                // Passes the task number, the subflow number as a string and the flag "1" to
                // CancelTask, and returns its result unchanged.
                return iCallTask.CancelTask(_TN_AGV.TN_S_AGV_TASKNO, _TN_AGV.TN_S_AGV_SUBFLOWNO, "1");
            }
            else
            {
                return new StatusEntity { code = -1, Data = "参数为空" };
            }
        }
        /// <summary>
        /// 修改任务的叉车和锁号调度
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StatusEntity ChangeAGVTask(string parameters)
        {
            if (parameters != "")
            {
                Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                // Only the task number and Ext1 are passed on; Ext2 is not used by this request.
                return iCallTask.ChangeAGVTask(_TN_AGV.TN_S_AGV_TASKNO, _TN_AGV.Ext1);
            }
            else
            {
                return new StatusEntity { code = -1, Data = "参数为空" };
            }
        }

        /// <summary>
        /// 激活任务
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public StatusEntity ActivationTask(string parameters)
        {
            if (parameters != "")
            {
                Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                // The whole task is activated by task number alone; the subflow number is not
                // passed.
                return iCallTask.ActivationTask(_TN_AGV.TN_S_AGV_TASKNO);
            }
            else
            {
                return new StatusEntity { code = -1, Data = "参数为空" };
            }
        }

        /// <summary>
        /// AGV任务状态接收同步
        /// </summary>
        /// <returns></returns>
        public void AGVReceiveAnalysis(string parameters)
        {
            // The parse and dispatch run on a thread-pool task and this method returns at once.
            // The caller gets no result, and failures inside are only logged.
            System.Threading.Tasks.Task AGVReceiveAnalysisAsyn = new System.Threading.Tasks.Task(() => AGVReceiveAnalysisAsynEvent(parameters));
            AGVReceiveAnalysisAsyn.Start();
        }

        public void AGVReceiveAnalysisAsynEvent(string parameters)
        {
            IProtocolAnalysis _IProtocolAnalysis = DataAccess.CreateProtocolAnalysis();
            try
            {
                if (parameters != "")
                {
                    Model.H883.TN_AGV _TN_AGV = parameters.FromJson<Model.H883.TN_AGV>();
                    Console.WriteLine("AGVReceiveAnalysisAsynEvent  task=" + _TN_AGV.TN_S_AGV_TASKNO + "  sub=" + _TN_AGV.TN_S_AGV_SUBFLOWNO);
                    // An empty subflow defaults to 1. For example, task T100 with subflow ""
                    // becomes T100_1, which gives CN_S_TASK_NO T100 and action order 1. A number
                    // that already contains an underscore keeps its suffix: T100_3 with subflow 2
                    // still gives task T100 and order 2.
                    if (_TN_AGV.TN_S_AGV_SUBFLOWNO == "")
                    {
                        _TN_AGV.TN_S_AGV_SUBFLOWNO = "1";
                    }
                    if (!_TN_AGV.TN_S_AGV_TASKNO.Contains("_"))
                        _TN_AGV.TN_S_AGV_TASKNO += "_" + _TN_AGV.TN_S_AGV_SUBFLOWNO;
                    TN_I_TASK_DTL_ACTION _TN_I_TASK_DTL_ACTION = new TN_I_TASK_DTL_ACTION();
                    _TN_I_TASK_DTL_ACTION.CN_S_TASK_NO = _TN_AGV.TN_S_AGV_TASKNO.Split('_')[0];
                    // The reported status becomes the action code directly, so it must be an
                    // integer string. Otherwise int.Parse throws, and the catch logs the raw
                    // parameters and the stack trace.
                    _TN_I_TASK_DTL_ACTION.CN_N_ACTION_CODE = int.Parse(_TN_AGV.TN_S_AGV_STATUS);
                    _TN_I_TASK_DTL_ACTION.CN_S_DEVICE_CODE = _TN_AGV.ForkliftNo;
                    _TN_I_TASK_DTL_ACTION.CN_N_ACTION_ORDER = int.Parse(_TN_AGV.TN_S_AGV_SUBFLOWNO);
                    // ForkliftNo fills both the device code and Ext1, and LockNo goes into Ext2.
                    _TN_I_TASK_DTL_ACTION.Ext1 = _TN_AGV.ForkliftNo;
                    _TN_I_TASK_DTL_ACTION.Ext2 = _TN_AGV.LockNo;
                    _TN_I_TASK_DTL_ACTION.Ext3 = _TN_AGV.Ext3;
                    _IProtocolAnalysis.workflowToDeviceDriver(_TN_I_TASK_DTL_ACTION);
                }
            }
            catch (Exception err)
            {
                CMMLog.Error("AGVReceiveAnalysis：" + parameters);
                CMMLog.Error("AGVReceiveAnalysisAsynEvent--->Exception=" + err.Message + ";StackTrace=" + err.StackTrace);
            }
        }

        /// <summary>
        /// Nested data shape pairing a MongoDB ObjectId with an AMS, an AGV and a MES task number.
        /// </summary>
        public class ComplexTask
        {
            public MongoDB.Bson.ObjectId _id
            {
                get;
                set;
            }

            public string amsTaskNo { get; set; }

            public string agvTaskNo { get; set; }

            public string mesTaskNo { get; set; }
        }


    }
}
