/*
 * Holds one configured device: code, type, address and port. Its two client properties stay null
 * unless the device entry supplied the matching URL.
 */
using Bridedex.iWCS.DeviceDriver.Helper;

namespace Bridedex.iWCS.DeviceDriver
{
    /// <summary>
    /// 设备访问对象
    /// </summary>
    public class HardwareAccessObject
    {
        public string DeviceCode { get; set; }
        public string DeviceType { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public WebServiceClient _WebServiceInstance { get; set; }
        public WebApiClient _WebApiClientInstance { get; set; }
    }
}
