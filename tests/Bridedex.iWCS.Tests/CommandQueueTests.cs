/*
 * Checks the command queues against MongoDB: CommandEq records WMS, AGV and PLC commands, and
 * EquipmentCommandEQBLL adds, finds, marks as sent and deletes equipment commands. Each test makes
 * its own task number through TestData, so records left by other tests don't match its queries.
 */
using System;
using System.Collections.Generic;
using Bridedex.iWCS.Business;
using Bridedex.iWCS.DeviceDriver;
using Bridedex.iWCS.MData;
using Bridedex.iWCS.Model;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Xunit;

namespace Bridedex.iWCS.Tests
{
    /// <summary>
    /// Test classes in the same xUnit collection run one after another, not in parallel; these
    /// classes share the MongoDB singleton, the device lists and the listening hosts.
    /// </summary>
    [Collection("StandIns")]
    public class CommandQueueTests
    {
        private readonly CommandEq commandEq = new CommandEq();

        /// <summary>
        /// The stack time is read back as the 24-hour time it was stored at.
        /// </summary>
        private static bool IsNow(string stackTime)
        {
            // Parses the stored text with the exact pattern (HH is 24-hour, ffff is four fraction
            // digits) and accepts a time within one minute of now on either side, since Duration
            // drops the sign.
            return (DateTime.Now - DateTime.ParseExact(stackTime, "yyyy-MM-dd HH:mm:ss ffff", null)).Duration() < TimeSpan.FromMinutes(1);
        }

        [Fact]
        public void WMSCommandIsRecordedInBothForms()
        {
            Assert.True(commandEq.AddWMSCommandEq("<wms a/>", "IN", "err"));
            Assert.True(commandEq.AddWMSCommandEq("<wms b/>", "OUT", "err", "e1", "e2", "e3"));
            Assert.Equal("WMS", MongoDBSingleton.Instance.FindOne<TN_MID_WMS_COMMANDEQ>(Query.EQ("CN_CommandText", "<wms a/>")).CN_EquipmentID);
            TN_MID_WMS_COMMANDEQ withExt = MongoDBSingleton.Instance.FindOne<TN_MID_WMS_COMMANDEQ>(Query.EQ("CN_CommandText", "<wms b/>"));
            Assert.Equal(new[] { "OUT", "e1", "e3" }, new[] { withExt.CommandType, withExt.Ext1, withExt.Ext3 });
        }

        [Fact]
        public void AGVCommandIsRecordedOncePerTask()
        {
            string taskNo = TestData.NewTask(0);
            Assert.True(commandEq.AddAGVCommandEq("<Req/>", "CALLADDAGV", "failed", taskNo, "1"));
            // A second AGV command for the same task number is refused, so exactly one record is
            // expected for the task.
            Assert.False(commandEq.AddAGVCommandEq("<Req/>", "CALLADDAGV", "failed", taskNo, "2"));
            TN_MID_PLC_COMMANDEQ record = Assert.Single(MongoDBSingleton.Instance.Find<TN_MID_PLC_COMMANDEQ>(Query.EQ("CN_TASK_NO", taskNo), "TN_MID_PLC_COMMANDEQ"));
            Assert.True(IsNow(record.CN_StackTime));
        }

        [Fact]
        public void PLCCommandNeedsTheConfiguredPLC()
        {
            Assert.True(commandEq.AddPLCCommandEq("<plc/>", "WRITE", "T-PLC", 5));
            TN_MID_PLC_COMMANDEQ model = MongoDBSingleton.Instance.FindOne<TN_MID_PLC_COMMANDEQ>(Query.EQ("StackInfo", "T-PLC#5"));
            Assert.Equal(new[] { "PLC", "127.0.0.1", "9003" }, new[] { model.CN_EquipmentID, model.CN_IP, model.CN_Port });
            Assert.True(IsNow(model.CN_StackTime));

            // Removing PLC1 from this list is expected to make AddPLCCommandEq fail; the finally
            // block puts it back so that later tests still find the device.
            List<HardwareAccessObject> devices = HardwareAccessHelper.Instance.PLCHAOList;
            HardwareAccessObject plc = HardwareAccessHelper.Instance.GetEquipmentsHAO("PLC1");
            devices.Remove(plc);
            try
            {
                Assert.False(commandEq.AddPLCCommandEq("<plc/>", "WRITE", "T-PLC", 6));
            }
            finally
            {
                devices.Add(plc);
            }
        }

        [Fact]
        public void EquipmentCommandQueueAddFindMarkSentDelete()
        {
            EquipmentCommandEQBLL bll = new EquipmentCommandEQBLL();
            string taskNo = TestData.NewTask(0);
            for (int code = 1; code <= 3; code++)
            {
                Assert.True(bll.AddCommandEQ(new EquipmentCommandEQ { TaskNo = taskNo, ActionCode = code, Status = "未发送" }));
            }
            IMongoQuery query = Query.EQ("TaskNo", taskNo);
            // A descending sort on ActionCode over codes 1, 2 and 3, limited to 2, yields 3 and
            // then 2.
            List<EquipmentCommandEQ> top = bll.FindCommand(query, 2, new SortByDocument("ActionCode", -1));
            Assert.Equal(new[] { 3, 2 }, top.ConvertAll(c => c.ActionCode));
            Assert.NotNull(top[0].CreateTime);

            // Marking the command with send count 4 is expected to store SendCount 5 and set
            // SendTime.
            Assert.True(bll.UpdateCommandEQStatus(top[0]._id, "已发送", 4));
            EquipmentCommandEQ sent = bll.FindCommand(query, 1, new SortByDocument("ActionCode", -1))[0];
            Assert.Equal("已发送", sent.Status);
            Assert.Equal(5, sent.SendCount);
            Assert.NotNull(sent.SendTime);

            bll.DeleteCommandEQ(sent._id);
            Assert.Equal(new[] { 1, 2 }, TestData.Queued(taskNo).ToArray());
        }
    }
}
