// STAND-IN: a small replacement for the statistics collection server, which can't be had here.
// It listens on the prefix given on its command line (e.g. http://127.0.0.1:5080/), prints each
// request's method, path, ApiToken header and body, and answers 200 with a short text.
using System.Net;
using System.Text;

namespace StatisticsServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            listener.Start();
            Console.WriteLine("Statistics server stand-in: " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} ApiToken={context.Request.Headers["ApiToken"]} {body}");
                byte[] answer = Encoding.UTF8.GetBytes("OK");
                context.Response.StatusCode = 200;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
