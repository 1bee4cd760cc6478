/*
 * Calls a device Web service by posting args[0] as text/xml to Url + "/" + methodName. For
 * example, base X and method M target X/M, and the raw response string is returned.
 */
namespace Bridedex.iWCS.DeviceDriver.Helper
{
    /// <summary>
    /// 设备Web服务客户端：方法名追加到服务地址，请求XML作为请求体
    /// </summary>
    public class WebServiceClient
    {
        private static readonly WebApiClient webClient = new WebApiClient();

        public string Url { get; set; }

        public WebServiceClient(string url)
        {
            Url = url;
        }

        public object Invoke(string methodName, object[] args)
        {
            // args[0] must be a string, and later arguments are not sent.
            return webClient.GetWebRequest(Url + "/" + methodName, (string)args[0], "text/xml");
        }
    }
}
