// Starts the stand-ins of stubs/ at the addresses of the library's settings file (src/iWCS.json):
// the MongoDB server, the AGV dispatch host (device "1") and the AMS web API (device "AMS").
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace StandIns
{
    public static class StandInHost
    {
        public static MongoStandIn Mongo;
        public static AGVHostStandIn AGVHost;
        public static AMSStandIn AMS;

        public static void Start(string settingsFile)
        {
            JsonNode settings = JsonNode.Parse(File.ReadAllText(settingsFile));
            JsonArray devices = settings["Devices"].AsArray();
            Mongo = new MongoStandIn(new Uri((string)settings["MongoDB"]["ConnectionString"]).Port);
            AGVHost = new AGVHostStandIn(Prefix(devices.First(d => (string)d["DeviceCode"] == "1")["WebServiceUrl"]));
            AMS = new AMSStandIn(Prefix(devices.First(d => (string)d["DeviceCode"] == "AMS")["WebApiUrl"]));
            Mongo.Start();
            AGVHost.Start();
            AMS.Start();
        }

        private static string Prefix(JsonNode url)
        {
            return new Uri((string)url).GetLeftPart(UriPartial.Authority) + "/";
        }

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "src/iWCS.json");
            Console.WriteLine("Stand-ins running (MongoDB, AGV host, AMS web API).");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
