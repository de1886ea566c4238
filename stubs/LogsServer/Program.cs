// Stand-in for the client's logs server. Started as LogsServer.exe <address>, such as
// http://127.0.0.1:8765/ (a loopback address ending in "/"), it writes each POSTed body as one
// line to its output and answers 200, until it is stopped.
using System;
using System.IO;
using System.Net;

namespace LogsServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    {
                        Console.WriteLine(reader.ReadToEnd().Replace("\r", "").Replace("\n", ""));
                    }
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
