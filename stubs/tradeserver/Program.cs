// Stand-in for the trade service, an outside server that cannot be had here. It answers GET /ping
// with 200 on localhost:8001 (CHECK_ADDR) and serves a plain trading page on localhost:8002
// (START_ADDR), the launcher's defaults.
using System;
using System.Net;
using System.Text;

namespace TradeServer
{
    internal class Program
    {
        private const string PAGE = "<html><head><title>Trade</title></head><body><p>Trade service stand-in: the trading page.</p></body></html>";

        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8001/");
            listener.Prefixes.Add("http://localhost:8002/");
            listener.Start();
            Console.WriteLine("trade service stand-in listening, GIN_MODE={0}", Environment.GetEnvironmentVariable("GIN_MODE"));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Uri url = context.Request.Url;
                string body = null;
                if (8001 == url.Port && "/ping" == url.AbsolutePath)
                {
                    body = "pong";
                }
                else if (8002 == url.Port)
                {
                    body = PAGE;
                    context.Response.ContentType = "text/html; charset=utf-8";
                }
                context.Response.StatusCode = null == body ? 404 : 200;
                byte[] data = Encoding.UTF8.GetBytes(body ?? "not found");
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }
    }
}
