/*
 * Exercises ICallTaskProcessing against MongoDB, the AGV host and the AMS web API. Each test
 * builds its own task through TestData, drives queries, updates, sending, cancelling, completion
 * or a WebUI event, and then checks the stored task and subtasks, the orders the AGV host holds,
 * the track logs and the queued commands. Tests that point the shared AGV device at another URL
 * restore that URL in a finally block, because every later test uses the same
 * HardwareAccessObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using StandIns;
using Xunit;

namespace Bridedex.iWCS.Tests
{
    [Collection("StandIns")]
    public class ICallTaskProcessingTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets a fresh
        /// ICallTaskProcessing.
        /// </summary>
        private readonly ICallTaskProcessing callTask = new ICallTaskProcessing();

        [Fact]
        public void TasksAndSubTasksAreQueried()
        {
            string taskNo = TestData.NewTask();
            string source = Guid.NewGuid().ToString();
            // Raising the main task to "2" lets it outrank the extra task inserted with "1"; the
            // priorities are strings, so the descending sort compares text.
            callTask.UpdateTaskPri(taskNo, "2");
            MongoDBSingleton.Instance.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = taskNo + "B", CN_S_SOURCE_NO = source, CN_N_PRIORITY = "1" });
            // With a shared source, two tasks match the query below, and the limit of 1 keeps only
            // the higher priority.
            MongoDBSingleton.Instance.Update<TN_I_TASK_MST>(Query.EQ("CN_S_TASK_NO", taskNo), Update.Set("CN_S_SOURCE_NO", source));

            Assert.Equal(taskNo, Assert.Single(callTask.Find(Query.EQ("CN_S_SOURCE_NO", source), 1, new SortByDocument("CN_N_PRIORITY", -1))).CN_S_TASK_NO);
            Assert.Equal("未执行", callTask.FindTask(taskNo).CN_S_STATUS);
            Assert.NotNull(callTask.FindUpperTask(source));
            // The default task has two subtasks, numbered taskNo_1 and taskNo_2.
            Assert.Equal(2, callTask.FindSubTask(Query.EQ("CN_S_TASK_NO", taskNo)).Count);
            Assert.Equal(taskNo + "_2", callTask.FindOneSubTask(taskNo, 2).CN_S_SUBTASK_NO);
            Assert.Equal(1, callTask.FindOneSubTask(Query.EQ("CN_S_SUBTASK_NO", taskNo + "_1")).CN_N_ORDER);
        }

        [Fact]
        public void StatusAndPriorityAreUpdated()
        {
            string taskNo = TestData.NewTask();
            Assert.True(callTask.UpdateTask(taskNo, "执行中"));
            Assert.True(callTask.UpdateTaskPri(taskNo, "5"));
            Assert.Equal(new[] { "执行中", "5" }, new[] { TestData.Task(taskNo).CN_S_STATUS, TestData.Task(taskNo).CN_N_PRIORITY });
            // UpdateTASKOUTMST takes the task records themselves and is expected to set their
            // status to "待推送"; an unknown task number passed to UpdateTask gives false.
            Assert.True(callTask.UpdateTASKOUTMST(new List<TN_I_TASK_MST> { TestData.Task(taskNo) }));
            Assert.Equal("待推送", TestData.Task(taskNo).CN_S_STATUS);
            Assert.False(callTask.UpdateTask("none", "执行中"));
        }

        [Fact]
        public void DeleteTaskRemovesAllThatBelongsToIt()
        {
            string taskNo = TestData.NewTask();
            // A track log and a queued command are added first, so the delete is seen to remove
            // them along with the task, its subtasks and its actions. A second delete returns
            // false.
            WorkFlowAction.TrackLog(taskNo, 1, 0, "已推送");
            new EquipmentCommandEQBLL().AddCommandEQ(new EquipmentCommandEQ { TaskNo = taskNo, Status = "未发送" });

            Assert.True(callTask.DeleteTask(taskNo));
            IMongoQuery query = Query.EQ("CN_S_TASK_NO", taskNo);
            Assert.Null(TestData.Task(taskNo));
            Assert.Empty(callTask.FindSubTask(query));
            Assert.Empty(MongoDBSingleton.Instance.Find<TN_I_TASK_DTL_ACTION>(query, "TN_I_TASK_DTL_ACTION"));
            Assert.False(WorkFlowAction.ExistsTrackLogs(taskNo, 1, 0));
            Assert.Empty(TestData.Queued(taskNo));
            Assert.False(callTask.DeleteTask(taskNo));
        }

        [Fact]
        public void TargetBitChangesOnTaskAndSubTask()
        {
            string taskNo = TestData.NewTask();
            // The location code maps to AGV location 77. ChangeTaskTargetBit writes it to the task
            // and to subtask 2 only, and subtask 1 keeps the 11 that TestData gave it.
            MongoDBSingleton.Instance.Insert(new MongoTN_AB_STOCK_LOCATION { CN_S_LOCATION_CODE = taskNo + "-END", CN_N_AGV_LOCATION = 77 });
            Assert.True(callTask.ChangeTaskTargetBit(taskNo, 2, "S1", taskNo + "-END"));
            Assert.Equal(77, TestData.Task(taskNo).CN_S_END_AGVBIT);
            Assert.Equal(taskNo + "-END", TestData.SubTask(taskNo, 2).CN_S_END_BIT);
            Assert.Equal(77, TestData.SubTask(taskNo, 2).CN_N_END_AGV_BIT);
            Assert.Equal(11, TestData.SubTask(taskNo, 1).CN_N_END_AGV_BIT);
        }

        [Fact]
        public void AddNewOrderSendsSubTasksAndRecordsARefusalOnce()
        {
            string taskNo = TestData.NewTask();
            // Each subtask is sent as an AGV order keyed by its subtask number. The order for
            // taskNo_2 carries To "12", and the task and both subtasks become "已推送".
            Assert.True(callTask.AddNewOrder(TestData.Task(taskNo)));
            Assert.Equal("12", (string)StandInHost.AGVHost.Orders[taskNo + "_2"].Attribute("To"));
            Assert.Equal(new[] { "已推送", "已推送", "已推送" }, new[] { TestData.Task(taskNo).CN_S_STATUS, TestData.SubTask(taskNo, 1).CN_S_STATUS, TestData.SubTask(taskNo, 2).CN_S_STATUS });
            Assert.True(WorkFlowAction.ExistsTrackLogs(taskNo, 2, 0));

            // Sending again fails because the AGV host answers 604 for an order number it already
            // holds; the refusal is recorded once, with equipment "AGV".
            Assert.False(callTask.AddNewOrder(TestData.Task(taskNo)));
            TN_MID_PLC_COMMANDEQ record = Assert.Single(MongoDBSingleton.Instance.Find<TN_MID_PLC_COMMANDEQ>(Query.EQ("CN_TASK_NO", taskNo), "TN_MID_PLC_COMMANDEQ"));
            Assert.Equal("AGV", record.CN_EquipmentID);
        }

        [Fact]
        public void AnyAGVErrorCodeIsAFailure()
        {
            string taskNo = TestData.NewTask(1);
            HardwareAccessObject agvHost = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
            string url = agvHost._WebServiceInstance.Url;
            // RefusingAGVHost is expected to answer with an error code, so both calls below must
            // fail.
            agvHost._WebServiceInstance.Url = RefusingAGVHost.StartOnce();
            try
            {
                Assert.False(callTask.AddNewOrder(TestData.Task(taskNo)));
                Assert.False(callTask.CallStartTask(taskNo, "1", "3", "执行中", "F7"));
            }
            finally
            {
                agvHost._WebServiceInstance.Url = url;
            }
            // After the refusals nothing moves on: both statuses stay "未执行", no track log is
            // written, and one command record exists for the two failed calls.
            Assert.Equal(new[] { "未执行", "未执行" }, new[] { TestData.Task(taskNo).CN_S_STATUS, TestData.SubTask(taskNo, 1).CN_S_STATUS });
            Assert.False(WorkFlowAction.ExistsTrackLogs(taskNo, 1, 0));
            Assert.Single(MongoDBSingleton.Instance.Find<TN_MID_PLC_COMMANDEQ>(Query.EQ("CN_TASK_NO", taskNo), "TN_MID_PLC_COMMANDEQ"));
        }

        /// <summary>
        /// In "工序模式" only the first subtask is sent and the second stays "未执行"; in "独占模式" both are
        /// sent. A task that has already been pushed is not started again.
        /// </summary>
        [Theory]
        [InlineData("工序模式", "未执行", false)]
        [InlineData("独占模式", "已推送", true)]
        public void DoToAGVTaskStartsAutomatically(string model, string secondStatus, bool secondSent)
        {
            string taskNo = TestData.NewTask(2, model);
            Assert.True(callTask.DoToAGVTask(TestData.Task(taskNo)));
            Assert.True(TestData.AtHost(taskNo + "_1"));
            Assert.Equal(secondSent, TestData.AtHost(taskNo + "_2"));
            Assert.Equal("已推送", TestData.Task(taskNo).CN_S_STATUS);
            Assert.Equal("已推送", TestData.SubTask(taskNo, 1).CN_S_STATUS);
            Assert.Equal(secondStatus, TestData.SubTask(taskNo, 2).CN_S_STATUS);
            Assert.False(callTask.DoToAGVTask(TestData.Task(taskNo)));
        }

        [Fact]
        public void DoToAGVTaskWithStartupConditionZeroSubscribesTheLift()
        {
            // With startup condition 0, the LiftArrival action node of subtask 1 is expected to
            // get CN_N_PUBLISH_EVENT 1 in addition to the order being sent.
            string taskNo = TestData.NewTask(1, "工序模式", 0);
            Assert.True(callTask.DoToAGVTask(TestData.Task(taskNo)));
            Assert.True(TestData.AtHost(taskNo + "_1"));
            Assert.Equal(1, WorkFlowAction.GetActionNode(taskNo, 1, (int)TaskFlowAction.LiftArrival).CN_N_PUBLISH_EVENT);
        }

        [Fact]
        public void CancelTaskHangsUpOrDeletes()
        {
            string hung = TestData.NewTask(1);
            callTask.AddNewOrder(TestData.Task(hung));
            // Argument "1" hangs the task up: its status becomes "挂起成功" and its order leaves the
            // AGV host.
            Assert.Equal(0, callTask.CancelTask(hung, "1", "1").code);
            Assert.Equal("挂起成功", TestData.Task(hung).CN_S_STATUS);
            Assert.False(TestData.AtHost(hung + "_1"));

            string cancelled = TestData.NewTask(1);
            callTask.AddNewOrder(TestData.Task(cancelled));
            // Argument "2" deletes the task; an unknown task number returns -1 with "找不到任务信息".
            Assert.Equal(0, callTask.CancelTask(cancelled, "1", "2").code);
            Assert.Null(TestData.Task(cancelled));

            StatusEntity unknown = callTask.CancelTask("none", "1", "2");
            Assert.Equal(new object[] { -1, "找不到任务信息" }, new object[] { unknown.code, unknown.Data });
        }

        [Fact]
        public void CancelTaskKeepsTheTaskWhenTheAGVHostCannotBeReached()
        {
            string taskNo = TestData.NewTask(1);
            HardwareAccessObject agvHost = HardwareAccessHelper.Instance.GetEquipmentsHAO("1");
            string url = agvHost._WebServiceInstance.Url;
            // Nothing is expected to answer on loopback port 1, so the cancel cannot reach the AGV
            // host. The result must be -1 with the communication failure text, and the task must
            // stay in place.
            agvHost._WebServiceInstance.Url = "http://127.0.0.1:1/AGVService";
            try
            {
                StatusEntity result = callTask.CancelTask(taskNo, "1", "2");
                Assert.Equal(new object[] { -1, "与AGVHost通讯失败！" }, new object[] { result.code, result.Data });
                Assert.NotNull(TestData.Task(taskNo));
            }
            finally
            {
                agvHost._WebServiceInstance.Url = url;
            }
        }

        [Fact]
        public void ChangeAGVTaskWithoutPublishEventChangesTheAGVOrder()
        {
            string taskNo = TestData.NewTask(1);
            callTask.AddNewOrder(TestData.Task(taskNo));
            // With no TaskPirChanged action marked for publishing, the priority goes straight to
            // the host, where ChangeOrder sets Pri on the held order. The task stores "8", and
            // only TaskPirChangedSucceed is queued.
            Assert.Equal(0, callTask.ChangeAGVTask(taskNo, "8").code);
            Assert.Equal("8", (string)StandInHost.AGVHost.Orders[taskNo + "_1"].Attribute("Pri"));
            Assert.Equal("8", TestData.Task(taskNo).CN_N_PRIORITY);
            Assert.Equal(new[] { (int)TaskFlowAction.TaskPirChangedSucceed }, TestData.Queued(taskNo));
        }

        [Fact]
        public void ChangeAGVTaskWithPublishEventHandsItToTheDispatch()
        {
            string taskNo = TestData.NewTask(1);
            callTask.AddNewOrder(TestData.Task(taskNo));
            // Marking TaskPirChanged with CN_N_PUBLISH_EVENT 1 makes ChangeAGVTask queue that
            // action instead, so the held order keeps Pri "1" while the task still stores "9".
            MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL_ACTION { CN_S_TASK_NO = taskNo, CN_N_ORDER = 1, CN_N_ACTION_CODE = (int)TaskFlowAction.TaskPirChanged, CN_N_PUBLISH_EVENT = 1 });
            callTask.ChangeAGVTask(taskNo, "9");
            Assert.Equal("1", (string)StandInHost.AGVHost.Orders[taskNo + "_1"].Attribute("Pri"));
            Assert.Equal("9", TestData.Task(taskNo).CN_N_PRIORITY);
            Assert.Equal(new[] { (int)TaskFlowAction.TaskPirChanged }, TestData.Queued(taskNo));
        }

        [Fact]
        public void ActivationResetsTaskAndSubTasks()
        {
            string taskNo = TestData.NewTask();
            callTask.AddNewOrder(TestData.Task(taskNo));
            // Activation returns 0 with "激活成功" and sets the pushed task and both its subtasks back
            // to "未执行".
            StatusEntity result = callTask.ActivationTask(taskNo);
            Assert.Equal(new object[] { 0, "激活成功" }, new object[] { result.code, result.Data });
            Assert.Equal(new[] { "未执行", "未执行", "未执行" }, new[] { TestData.Task(taskNo).CN_S_STATUS, TestData.SubTask(taskNo, 1).CN_S_STATUS, TestData.SubTask(taskNo, 2).CN_S_STATUS });
        }

        [Fact]
        public void LineSideStorageIsUpdatedUnlockedAndFound()
        {
            string goods = Guid.NewGuid().ToString();
            // The slot is matched by goods number for the update and by goods code for unlock and
            // lookup. Status "1" turns "无货" into "有货", unlock with 1 stores 1 in CN_I_ISLOCK, and
            // an unknown number makes the update return false.
            MongoDBSingleton.Instance.Insert(new CY001.TN_STORAGE { CN_S_GOODS_NO = goods + "-NO", CN_S_GOODS_CODE = goods, CN_S_STATUS = "无货" });
            Assert.True(callTask.UpdateLineEdgeStorehouse(new List<H883.TN_Storage> { new H883.TN_Storage { Number = goods + "-NO", Status = "1" } }));
            Assert.True(callTask.UnlockGoodsAllocation(goods, 1));
            CY001.TN_STORAGE storage = callTask.FindSTORAGE(goods);
            Assert.Equal("有货", storage.CN_S_STATUS);
            Assert.Equal(1, storage.CN_I_ISLOCK);
            Assert.False(callTask.UpdateLineEdgeStorehouse(new List<H883.TN_Storage> { new H883.TN_Storage { Number = "none", Status = "0" } }));
        }

        [Fact]
        public void CallStartAndChangeStatusRecordTheProgress()
        {
            string taskNo = TestData.NewTask(1);
            // Starting subtask 1 sends its order, sets the task and the subtask to the given
            // status, stores forklift F7, and writes the track log keyed by the third argument, 3.
            Assert.True(callTask.CallStartTask(taskNo, "1", "3", "执行中", "F7"));
            Assert.True(TestData.AtHost(taskNo + "_1"));
            Assert.Equal(new[] { "执行中", "执行中", "F7" }, new[] { TestData.Task(taskNo).CN_S_STATUS, TestData.SubTask(taskNo, 1).CN_S_STATUS, TestData.Task(taskNo).CN_S_ForkliftNo });
            Assert.True(WorkFlowAction.ExistsTrackLogs(taskNo, 1, 3));

            // An action with code 4 and program code "AMS" on subtask 1 makes the status change
            // for code 4 post SetStatus, with the task number, to the AMS web API.
            MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL_ACTION { CN_S_TASK_NO = taskNo, CN_N_ORDER = 1, CN_N_ACTION_CODE = 4, CN_S_PROGRAM_CODE = "AMS" });
            Assert.True(callTask.CallChangeTaskStatus(taskNo, "1", "4", "取货完成", "F7"));
            Assert.Equal("取货完成", TestData.SubTask(taskNo, 1).CN_S_STATUS);
            Assert.Contains(StandInHost.AMS.Requests, r => r.StartsWith("SetStatus") && r.Contains(taskNo));
        }

        [Fact]
        public void CallCompleteTaskStartsTheNextSubTaskThenCompletes()
        {
            string taskNo = TestData.NewTask();
            // Completing subtask 1 sends only the next subtask's order; completing subtask 2, the
            // last one, deletes the task and its subtasks.
            Assert.True(callTask.CallCompleteTask(taskNo, "1", "5", "已完成", "F7"));
            Assert.Equal("已完成", TestData.SubTask(taskNo, 1).CN_S_STATUS);
            Assert.True(TestData.AtHost(taskNo + "_2"));
            Assert.False(TestData.AtHost(taskNo + "_1"));

            Assert.True(callTask.CallCompleteTask(taskNo, "2", "5", "已完成", "F7"));
            Assert.Null(TestData.Task(taskNo));
            Assert.Empty(callTask.FindSubTask(Query.EQ("CN_S_TASK_NO", taskNo)));
        }

        [Fact]
        public void WebUIUpdateTaskPriChangesTheAGVOrder()
        {
            string taskNo = TestData.NewTask(1);
            callTask.AddNewOrder(TestData.Task(taskNo));
            // The WebUI priority event queues TaskPirChanged and then TaskPirChangedSucceed, and
            // the held order gets Pri "6".
            callTask.WebUIUpdateTaskPriAsynEvent(taskNo, "6");
            Assert.Equal("6", (string)StandInHost.AGVHost.Orders[taskNo + "_1"].Attribute("Pri"));
            Assert.Equal("6", TestData.Task(taskNo).CN_N_PRIORITY);
            Assert.Equal(new[] { (int)TaskFlowAction.TaskPirChanged, (int)TaskFlowAction.TaskPirChangedSucceed }, TestData.Queued(taskNo));
        }

        [Fact]
        public void WebUICancelTaskInfoCancelsTheAGVOrders()
        {
            string taskNo = TestData.NewTask();
            callTask.AddNewOrder(TestData.Task(taskNo));
            // With taskNo_2 already gone, its cancel hits an unknown order, which the host answers
            // with 60050; code 7 is still queued once per subtask.
            StandInHost.AGVHost.Orders.Remove(taskNo + "_2");
            callTask.WebUICancelTaskInfoAsynEvent(taskNo);
            Assert.False(TestData.AtHost(taskNo + "_1"));
            Assert.Equal(new[] { 7, 7 }, TestData.Queued(taskNo));
        }

        [Fact]
        public void WebUIAGVExCompleteAndExReportAreHandedOn()
        {
            string taskNo = TestData.NewTask();
            callTask.AddNewOrder(TestData.Task(taskNo));
            // Forced completion sets "强制完成中", cancels both host orders, and queues 1022 followed
            // by 10221 for each subtask.
            callTask.WebUIAGVExCompleteTaskAsynEvent(taskNo);
            Assert.Equal("强制完成中", TestData.Task(taskNo).CN_S_STATUS);
            Assert.False(TestData.AtHost(taskNo + "_1") || TestData.AtHost(taskNo + "_2"));
            Assert.Equal(new[] { 1022, 10221, 10221 }, TestData.Queued(taskNo));

            // The exception report is queued under TaskExReportFromAGVRespos with the given device
            // code in its JSON text.
            callTask.WebUIAGVExReportTaskAsynEvent(taskNo, "AGV-3");
            var query = Query.And(Query.EQ("TaskNo", taskNo), Query.EQ("ActionCode", (int)TaskFlowAction.TaskExReportFromAGVRespos));
            EquipmentCommandEQ report = MongoDBSingleton.Instance.FindOne<EquipmentCommandEQ>(query);
            Assert.Contains("\"CN_S_DEVICE_CODE\":\"AGV-3\"", report.CommandText);
        }
    }
}
