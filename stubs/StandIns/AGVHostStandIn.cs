// Stand-in for the AGV dispatch host's web service: AddNewOrder, CancelOrder and ChangeOrder take the
// <Req><Order .../></Req> XML and answer <Res ErrCode='..' ErrInfo='..' />. Orders are kept by No:
// AddNewOrder stores a new one (604 when that No is there), CancelOrder removes it, ChangeOrder sets its Pri;
// an unknown No gives 60050.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace StandIns
{
    public class AGVHostStandIn : HttpStandIn
    {
        public readonly Dictionary<string, XElement> Orders = new Dictionary<string, XElement>();

        public AGVHostStandIn(string prefix) : base(prefix)
        {
        }

        protected override string Answer(HttpListenerRequest request, string body)
        {
            string method = request.Url.Segments.Last();
            XElement order = XElement.Parse(body).Element("Order");
            string no = (string)order.Attribute("No");
            int errCode = 0;
            lock (Orders)
            {
                if (method == "AddNewOrder")
                {
                    errCode = Orders.TryAdd(no, order) ? 0 : 604;
                }
                else if (!Orders.ContainsKey(no))
                {
                    errCode = 60050;
                }
                else if (method == "CancelOrder")
                {
                    Orders.Remove(no);
                }
                else if (method == "ChangeOrder")
                {
                    Orders[no].SetAttributeValue("Pri", (string)order.Attribute("Pri"));
                }
            }
            Console.WriteLine("AGV host " + method + " " + body + " -> " + errCode);
            string errInfo = errCode == 604 ? "order exists" : errCode == 60050 ? "no such order" : "";
            return "<Res ErrCode='" + errCode + "' ErrInfo='" + errInfo + "' />";
        }
    }
}
