/*
 * Singleton registry built once from the Devices array in iWCS.json. Each entry becomes a
 * HardwareAccessObject and gets a WebServiceClient when it has WebServiceUrl and a WebApiClient
 * when it has WebApiUrl. Callers then look devices up by DeviceCode.
 */
using System.Collections.Generic;
using System.Linq;
using Bridedex.iWCS.Common;
using Bridedex.iWCS.DeviceDriver.Helper;
using Newtonsoft.Json.Linq;

namespace Bridedex.iWCS.DeviceDriver
{
    /// <summary>
    /// 设备注册（配置文件 Devices）
    /// </summary>
    public class HardwareAccessHelper
    {
        private static readonly HardwareAccessHelper instance = new HardwareAccessHelper();

        /// <summary>
        /// Devices are kept in config order, and that order decides lookups when codes repeat.
        /// </summary>
        public List<HardwareAccessObject> PLCHAOList = new List<HardwareAccessObject>();

        private HardwareAccessHelper()
        {
            // A missing Devices key throws here, inside the type initializer.
            foreach (JToken device in ConfigHelper.Settings["Devices"])
            {
                // ToObject fills DeviceCode, DeviceType, IPAddress and Port from matching keys.
                // The clients are built below from the URL keys.
                HardwareAccessObject hao = device.ToObject<HardwareAccessObject>();
                if (device["WebServiceUrl"] != null)
                {
                    hao._WebServiceInstance = new WebServiceClient((string)device["WebServiceUrl"]);
                }
                if (device["WebApiUrl"] != null)
                {
                    hao._WebApiClientInstance = new WebApiClient { WebApiUrl = (string)device["WebApiUrl"] };
                }
                PLCHAOList.Add(hao);
            }
        }

        public static HardwareAccessHelper Instance
        {
            get
            {
                return instance;
            }
        }

        public HardwareAccessObject GetEquipmentsHAO(string code)
        {
            // The first device with the code wins, and null comes back when none matches.
            return PLCHAOList.FirstOrDefault(p => p.DeviceCode == code);
        }
    }
}
