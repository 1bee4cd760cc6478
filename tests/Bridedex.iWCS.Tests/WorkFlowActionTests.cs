/*
 * Tests WorkFlowAction's static helpers over action nodes stored in TN_I_TASK_DTL_ACTION. NewFlow
 * builds a chain of three nodes on which the tests check lookups, the handover of the active node
 * from one step to the next, and adding, finding and removing track logs.
 */
using System;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver.Builders;
using Xunit;

namespace Bridedex.iWCS.Tests
{
    [Collection("StandIns")]
    public class WorkFlowActionTests
    {
        /// <summary>
        /// Builds a task with no sub tasks, then three nodes for order 1 with codes 101 to 103 and
        /// action orders 1 to 3, all tagged with the given device.
        /// </summary>
        private static string NewFlow(string device)
        {
            string taskNo = TestData.NewTask(0);
            for (int step = 1; step <= 3; step++)
            {
                MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL_ACTION { CN_S_TASK_NO = taskNo, CN_N_ORDER = 1, CN_N_ACTION_CODE = 100 + step, CN_N_ACTION_ORDER = step, CN_S_DEVICE_CODE = device });
            }
            return taskNo;
        }

        [Fact]
        public void ActionNodesAreLookedUp()
        {
            // A GUID device makes the device lookups count only this flow's three nodes.
            string device = Guid.NewGuid().ToString();
            string taskNo = NewFlow(device);
            Assert.Equal(2, WorkFlowAction.GetActionNode(taskNo, 1, 102).CN_N_ACTION_ORDER);
            // A missing code yields a new node, not null, that carries the queried task, order and
            // code with action order 0.
            TN_I_TASK_DTL_ACTION missing = WorkFlowAction.GetActionNode(taskNo, 1, 999);
            Assert.Equal(new object[] { taskNo, 1, 999, 0 }, new object[] { missing.CN_S_TASK_NO, missing.CN_N_ORDER, missing.CN_N_ACTION_CODE, missing.CN_N_ACTION_ORDER });
            Assert.Single(WorkFlowAction.GetActionListNode(taskNo, 1, 103));
            Assert.Equal(taskNo, WorkFlowAction.GetActionWithDeviceCode(device).CN_S_TASK_NO);
            Assert.Equal(3, WorkFlowAction.GetActionListWithDeviceCode(device).Count);
            // No node is active until SetCurrActionWithActivityNode is called.
            Assert.Null(WorkFlowAction.GetCurrActivityNode(taskNo, 1));
        }

        [Fact]
        public void ActivityIsHandedOverNodeByNode()
        {
            string taskNo = NewFlow("");
            // Advancing fails while no node is current yet.
            Assert.False(WorkFlowAction.GoToNextNextSetActivityNode(taskNo, 1));
            Assert.True(WorkFlowAction.SetCurrActionWithActivityNode(taskNo, 1));
            Assert.Equal(101, WorkFlowAction.GetCurrActivityNode(taskNo, 1).CN_N_ACTION_CODE);

            Assert.True(WorkFlowAction.GoToNextNextSetActivityNode(taskNo, 1));
            Assert.Equal(102, WorkFlowAction.GetCurrActivityNode(taskNo, 1).CN_N_ACTION_CODE);

            Assert.True(WorkFlowAction.NextSetActivityNode(WorkFlowAction.GetCurrActivityNode(taskNo, 1)));
            // A CN_N_ACTIVITY_NOTE of 1 marks an active node, so exactly one match shows the
            // previous node's flag was cleared.
            var active = Query.And(Query.EQ("CN_S_TASK_NO", taskNo), Query.EQ("CN_N_ACTIVITY_NOTE", 1));
            var nodes = MongoDBSingleton.Instance.Find<TN_I_TASK_DTL_ACTION>(active, "TN_I_TASK_DTL_ACTION");
            Assert.Equal(103, Assert.Single(nodes).CN_N_ACTION_CODE);
        }

        [Fact]
        public void TrackLogsAreAddedFoundAndRemoved()
        {
            string taskNo = TestData.NewTask(0);
            Assert.False(WorkFlowAction.ExistsTrackLogs(taskNo, 1, 5));
            Assert.True(WorkFlowAction.TrackLog(taskNo, 1, 5, "执行中", "F1"));
            // A second log with the same key, without the last argument, also succeeds.
            Assert.True(WorkFlowAction.TrackLog(taskNo, 1, 5, "执行中"));
            Assert.True(WorkFlowAction.ExistsTrackLogs(taskNo, 1, 5));
            // The lookup is keyed by order as well, so order 2 finds nothing.
            Assert.False(WorkFlowAction.ExistsTrackLogs(taskNo, 2, 5));
            Assert.True(WorkFlowAction.RemoveTrackLogs(taskNo, 1, 5));
            Assert.False(WorkFlowAction.ExistsTrackLogs(taskNo, 1, 5));
        }
    }
}
