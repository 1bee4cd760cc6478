/*
 * Posts a string body to a URL through one static HttpClient shared by every instance, blocking
 * until the response text is read.
 */
using System.Net.Http;
using System.Text;

namespace Bridedex.iWCS.DeviceDriver.Helper
{
    /// <summary>
    /// 设备Web API客户端
    /// </summary>
    public class WebApiClient
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public string WebApiUrl { get; set; }

        public string GetWebRequest(string url, string data, string contentType)
        {
            StringContent content = new StringContent(data, Encoding.UTF8, contentType);
            // The status code is not checked, so any response body is returned. Network failures
            // surface as exceptions from GetResult.
            return httpClient.PostAsync(url, content).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

        public string GetWebRequest(string url, string contentType)
        {
            // Posts an empty body.
            return GetWebRequest(url, "", contentType);
        }
    }
}
