// Stand-in for the vendor's licence server, which is not here. It always refuses: every GET is answered
// with days -1, trial 0 and the address of a purchase page on itself. No answer and no switch grants a licence.
using System;
using System.Net;
using System.Text;

namespace LicenceServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/licence/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Refusing every licence on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                var query = context.Request.QueryString;
                Console.WriteLine("acc=" + query["acc"] + " cn=" + query["cn"] + " hwid=" + query["hwid"]);
                byte[] answer = Encoding.UTF8.GetBytes("{\"days\":\"-1\",\"trial\":\"0\",\"url\":\"" + prefix + "purchase\"}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
