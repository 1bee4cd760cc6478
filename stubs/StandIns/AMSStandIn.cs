// Stand-in for the AMS web API: UpperSysInterfaceLog and ReceiveInterfaceLog (JSON body) and
// SetStatus?jsonData=...; it prints and keeps each request with what it carried and answers a JSON success.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace StandIns
{
    public class AMSStandIn : HttpStandIn
    {
        public readonly List<string> Requests = new List<string>();

        public AMSStandIn(string prefix) : base(prefix)
        {
        }

        protected override string Answer(HttpListenerRequest request, string body)
        {
            string entry = request.Url.Segments.Last() + " " + (request.QueryString["jsonData"] ?? body);
            lock (Requests)
            {
                Requests.Add(entry);
            }
            Console.WriteLine("AMS " + entry);
            return "{\"Success\":true}";
        }
    }
}
