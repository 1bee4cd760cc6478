using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver.Builders;
using StandIns;
using Xunit;

namespace Bridedex.iWCS.Tests
{
    /// <summary>
    /// Starts the stand-ins at the addresses of the shipped settings (iWCS.json in the output folder).
    /// </summary>
    public class StandInsFixture
    {
        public StandInsFixture()
        {
            StandInHost.Start(Path.Combine(AppContext.BaseDirectory, "iWCS.json"));
        }
    }

    [CollectionDefinition("StandIns")]
    public class StandInsCollection : ICollectionFixture<StandInsFixture>
    {
    }

    /// <summary>
    /// An AGV host that refuses every order with an error code other than 604.
    /// </summary>
    public class RefusingAGVHost : HttpStandIn
    {
        /// <summary>
        /// The static field keeps a single listener; a second HttpListener on the same prefix would
        /// fail to start.
        /// </summary>
        private static RefusingAGVHost host;

        private RefusingAGVHost() : base("http://127.0.0.1:9011/")
        {
        }

        public static string StartOnce()
        {
            if (host == null)
            {
                host = new RefusingAGVHost();
                host.Start();
            }
            return "http://127.0.0.1:9011/AGVService";
        }

        protected override string Answer(HttpListenerRequest request, string body)
        {
            return "<Res ErrCode='1001' ErrInfo='refused' />";
        }
    }

    public static class TestData
    {
        /// <summary>
        /// Stores a task with its sub tasks "task_order" and for each its AGV action node (code 0, AGV, device "1").
        /// </summary>
        public static string NewTask(int subTasks = 2, string model = "工序模式", int startupCond = 1)
        {
            // "T" plus ten hex digits gives an 11-character task number, which keeps tests apart
            // in the shared database.
            string taskNo = "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
            MongoDBSingleton.Instance.Insert(new TN_I_TASK_MST { CN_S_TASK_NO = taskNo, CN_S_SOURCE_NO = "S" + taskNo, CN_N_PRIORITY = "1", CN_S_STATUS = "未执行", CN_S_TASK_MODEL = model });
            for (int order = 1; order <= subTasks; order++)
            {
                // The start bit equals the order and the end bit is 10 more; for order 2, the
                // start is 2 and the end is 12.
                MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL { CN_S_TASK_NO = taskNo, CN_N_ORDER = order, CN_S_SUBTASK_NO = taskNo + "_" + order, CN_N_START_AGV_BIT = order, CN_N_END_AGV_BIT = 10 + order, CN_S_STATUS = "未执行", CN_N_STARTUP_COND = startupCond });
                MongoDBSingleton.Instance.Insert(new TN_I_TASK_DTL_ACTION { CN_S_TASK_NO = taskNo, CN_N_ORDER = order, CN_N_ACTION_CODE = 0, CN_S_PROGRAM_TYPE = "AGV", CN_S_PROGRAM_CODE = "1" });
            }
            return taskNo;
        }

        public static TN_I_TASK_MST Task(string taskNo)
        {
            return new ICallTaskProcessing().FindTask(taskNo);
        }

        public static TN_I_TASK_DTL SubTask(string taskNo, int order)
        {
            return new ICallTaskProcessing().FindOneSubTask(taskNo, order);
        }

        /// <summary>
        /// Action codes handed to the workflow dispatch (the equipment command queue) for a task.
        /// </summary>
        public static List<int> Queued(string taskNo)
        {
            // Tests compare this list as a sequence, so they depend on the order in which Find
            // returns the commands.
            return MongoDBSingleton.Instance.Find<EquipmentCommandEQ>(Query.EQ("TaskNo", taskNo), "EquipmentCommandEQ").Select(c => c.ActionCode).ToList();
        }

        public static bool AtHost(string orderNo)
        {
            return StandInHost.AGVHost.Orders.ContainsKey(orderNo);
        }
    }
}
