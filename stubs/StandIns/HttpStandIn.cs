// Base of the HTTP stand-ins (AGV dispatch host, AMS web API): an HttpListener on 127.0.0.1 that answers each
// request with the text its subclass makes of the request's last path segment, query and body.
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace StandIns
{
    public abstract class HttpStandIn
    {
        private readonly HttpListener listener = new HttpListener();

        protected HttpStandIn(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(Answer(context.Request, body));
                    context.Response.OutputStream.Write(reply);
                    context.Response.Close();
                }
            });
        }

        protected abstract string Answer(HttpListenerRequest request, string body);
    }
}
