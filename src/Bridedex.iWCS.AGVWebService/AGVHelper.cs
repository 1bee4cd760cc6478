/*
 * Singleton that reads the EnabledAGVTest switch from iWCS.json once, at type initialization, and
 * parses AGV XML replies into an error code and message.
 */
using System.Xml.Linq;
using Bridedex.iWCS.Common;

namespace Bridedex.iWCS.AGVWebService
{
    public class AGVHelper
    {
        private static readonly AGVHelper instance = new AGVHelper();

        public bool EnabledAGVTest { get; set; }

        private AGVHelper()
        {
            // A missing or non-boolean key makes this cast throw, which fails the type
            // initializer.
            EnabledAGVTest = (bool)ConfigHelper.Settings["EnabledAGVTest"];
        }

        public static AGVHelper Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// 解析AGV反馈 &lt;Res ErrCode='0' ErrInfo='' /&gt;
        /// </summary>
        public int AGVXmlResult(string xml, out string errMsg)
        {
            XElement res = XElement.Parse(xml);
            errMsg = (string)res.Attribute("ErrInfo");
            // For ErrCode='5' ErrInfo='busy' this returns 5 with errMsg "busy". A missing ErrInfo
            // gives a null errMsg, while a missing ErrCode throws.
            return (int)res.Attribute("ErrCode");
        }
    }
}
