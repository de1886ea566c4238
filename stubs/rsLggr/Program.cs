// Stand-in for the logger helper rsLggr.exe, another program of the client. Started as
// rsLggr.exe <logs server> <logs folder>, it POSTs the text of each queued file to the server,
// oldest first, and deletes each file once the server has taken it. At the first failure it
// stops and leaves the rest queued.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace rsLggr
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var server = args[0];
            var files = Directory.Exists(args[1]) ? Directory.GetFiles(args[1]) : new string[0];
            // The logger names each file after its time, so the names sort oldest first.
            foreach (var file in files.OrderBy(name => name, StringComparer.Ordinal))
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.UploadData(server, Encoding.UTF8.GetBytes(File.ReadAllText(file)));
                    }
                    File.Delete(file);
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("rsLggr: " + file + ": " + exception.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
