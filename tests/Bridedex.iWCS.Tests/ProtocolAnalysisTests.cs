/*
 * Feeds ProtocolAnalysis the JSON messages it parses and checks that each one is refused when
 * empty, or else carried out on a task already sent to the AGV host. The messages cover target bit
 * change, cancel, forced completion, hang-up, priority change, activation and status reports. The
 * shared instance is initialized again before every test, because xUnit builds the class anew for
 * each test.
 */
using System;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver.Builders;
using StandIns;
using Xunit;

namespace Bridedex.iWCS.Tests
{
    [Collection("StandIns")]
    public class ProtocolAnalysisTests
    {
        private readonly ProtocolAnalysis analysis = ProtocolAnalysis.Instance;
        private readonly ICallTaskProcessing callTask = new ICallTaskProcessing();

        public ProtocolAnalysisTests()
        {
            analysis.Initialize();
        }

        private string SentTask()
        {
            string taskNo = TestData.NewTask();
            callTask.AddNewOrder(TestData.Task(taskNo));
            return taskNo;
        }

        /// <summary>
        /// Builds a message with task number, subflow number and status, a fixed forklift F9 and
        /// lock K1, and Ext1 and Ext2 carrying the call's parameters, such as the target slot or
        /// the new priority.
        /// </summary>
        private static string Json(string taskNo, string subFlowNo = "1", string status = "", string ext1 = "", string ext2 = "")
        {
            return "{\"TN_S_AGV_TASKNO\":\"" + taskNo + "\",\"TN_S_AGV_SUBFLOWNO\":\"" + subFlowNo + "\",\"TN_S_AGV_STATUS\":\"" + status
                + "\",\"ForkliftNo\":\"F9\",\"LockNo\":\"K1\",\"Ext1\":\"" + ext1 + "\",\"Ext2\":\"" + ext2 + "\"}";
        }

        [Fact]
        public void EmptyParametersAreRefused()
        {
            // Every entry point answers an empty string with -1 and "参数为空".
            foreach (Func<string, StatusEntity> entry in new Func<string, StatusEntity>[] { analysis.ChangeTaskTargetBit, analysis.AGVCancelTask,
                analysis.AGVExCompleteTask, analysis.AGVHangUPTask, analysis.ChangeAGVTask, analysis.ActivationTask })
            {
                StatusEntity result = entry("");
                Assert.Equal(new object[] { -1, "参数为空" }, new object[] { result.code, result.Data });
            }
        }

        [Fact]
        public void ChangeTaskTargetBitIsHandedOnAndStored()
        {
            string taskNo = TestData.NewTask();
            MongoDBSingleton.Instance.Insert(new MongoTN_AB_STOCK_LOCATION { CN_S_LOCATION_CODE = taskNo + "-T", CN_N_AGV_LOCATION = 88 });
            // With Ext1 "S1" and Ext2 the location code, 1021 is queued, subtask 1 gets AGV
            // location 88, and the task stores the location code as its end bit.
            Assert.Equal(0, analysis.ChangeTaskTargetBit(Json(taskNo, "1", "", "S1", taskNo + "-T")).code);
            Assert.Equal(new[] { 1021 }, TestData.Queued(taskNo));
            Assert.Equal(88, TestData.SubTask(taskNo, 1).CN_N_END_AGV_BIT);
            Assert.Equal(taskNo + "-T", TestData.Task(taskNo).CN_S_END_BIT);
        }

        [Fact]
        public void AGVCancelTaskCancelsAtTheHostAndReportsEachSubTask()
        {
            string taskNo = SentTask();
            // With taskNo_2 removed at the host, the expected queue is 7, 7, 71, 7, 71, and the
            // task becomes "删除中".
            StandInHost.AGVHost.Orders.Remove(taskNo + "_2");
            Assert.Equal(0, analysis.AGVCancelTask(Json(taskNo)).code);
            Assert.False(TestData.AtHost(taskNo + "_1"));
            Assert.Equal("删除中", TestData.Task(taskNo).CN_S_STATUS);
            Assert.Equal(new[] { 7, 7, 71, 7, 71 }, TestData.Queued(taskNo));
        }

        [Fact]
        public void AGVExCompleteTaskCancelsAtTheHost()
        {
            string taskNo = SentTask();
            Assert.Equal(0, analysis.AGVExCompleteTask(Json(taskNo)).code);
            Assert.False(TestData.AtHost(taskNo + "_1") || TestData.AtHost(taskNo + "_2"));
            Assert.Equal("强制完成中", TestData.Task(taskNo).CN_S_STATUS);
            Assert.Equal(new[] { 1022, 10221, 10221 }, TestData.Queued(taskNo));
        }

        [Fact]
        public void AGVHangUPTaskHangsTheTaskUp()
        {
            string taskNo = SentTask();
            Assert.Equal(0, analysis.AGVHangUPTask(Json(taskNo)).code);
            Assert.Equal("挂起成功", TestData.Task(taskNo).CN_S_STATUS);
        }

        [Fact]
        public void ChangeAGVTaskChangesThePriority()
        {
            string taskNo = SentTask();
            Assert.Equal(0, analysis.ChangeAGVTask(Json(taskNo, "1", "", "4")).code);
            // The new priority reaches the order for taskNo_2 as well as the stored task.
            Assert.Equal("4", (string)StandInHost.AGVHost.Orders[taskNo + "_2"].Attribute("Pri"));
            Assert.Equal("4", TestData.Task(taskNo).CN_N_PRIORITY);
        }

        [Fact]
        public void ActivationTaskResetsTheStatus()
        {
            string taskNo = SentTask();
            Assert.Equal(0, analysis.ActivationTask(Json(taskNo)).code);
            Assert.Equal("未执行", TestData.Task(taskNo).CN_S_STATUS);
        }

        [Fact]
        public void AGVStatusReportIsHandedToTheWorkflowDispatch()
        {
            string taskNo = SentTask();
            // The report names subtask taskNo_2 with status 1024. It is queued under the plain
            // task number as action 1024, "未发送", with order 2 and device F9 in its text.
            analysis.AGVReceiveAnalysisAsynEvent(Json(taskNo + "_2", "2", "1024"));
            EquipmentCommandEQ command = MongoDBSingleton.Instance.FindOne<EquipmentCommandEQ>(Query.EQ("TaskNo", taskNo));
            Assert.Equal(1024, command.ActionCode);
            Assert.Equal("未发送", command.Status);
            Assert.Contains("\"CN_N_ACTION_ORDER\":2", command.CommandText);
            Assert.Contains("\"CN_S_DEVICE_CODE\":\"F9\"", command.CommandText);
        }
    }
}
