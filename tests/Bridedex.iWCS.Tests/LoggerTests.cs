/*
 * Checks Logger against MongoDB and the AMS web API. AddLog writes a TN_SYS_LOG entry, AddOnline
 * and DeleteOnline add and remove one TN_SYS_ONLINE record per IP and port, and the interface logs
 * are posted to AMS, whose requests are read back.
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
    public class LoggerTests
    {
        private readonly Logger logger = new Logger();

        [Fact]
        public void AddLogWritesSystemLog()
        {
            string msg = Guid.NewGuid().ToString();
            Assert.True(logger.AddLog(msg, "WebUI"));
            TN_SYS_LOG log = MongoDBSingleton.Instance.FindOne<TN_SYS_LOG>(Query.EQ("CN_S_LOGDESC", msg));
            // The second argument lands in CN_S_MODIFY_NAME, and the log type is expected to be
            // "1".
            Assert.Equal("WebUI", log.CN_S_MODIFY_NAME);
            Assert.Equal("1", log.CN_S_LOGTYPE);
        }

        [Fact]
        public void OnlineClientIsAddedAndDeleted()
        {
            var query = Query.And(Query.EQ("CN_S_IP", "127.0.0.1"), Query.EQ("CN_I_PORT", 40001));
            Assert.True(logger.AddOnline("127.0.0.1", 40001));
            Assert.Equal(1, MongoDBSingleton.Instance.FindCount<TN_SYS_ONLINE>(query, "TN_SYS_ONLINE"));
            logger.DeleteOnline("127.0.0.1", 40001);
            Assert.Equal(0, MongoDBSingleton.Instance.FindCount<TN_SYS_ONLINE>(query, "TN_SYS_ONLINE"));
        }

        [Fact]
        public void InterfaceLogsArePostedToAMS()
        {
            logger.RequestInterfaceLog("{\"req\":1}");
            logger.ReceiveInterfaceLog("{\"rec\":2}");
            // AMS requests are kept as the last path segment, a space, and then the JSON body.
            Assert.Contains("UpperSysInterfaceLog {\"req\":1}", StandInHost.AMS.Requests);
            Assert.Contains("ReceiveInterfaceLog {\"rec\":2}", StandInHost.AMS.Requests);
        }
    }
}
