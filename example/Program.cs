using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PME.RpcServerApiWrapper;

namespace PME.Example
{
    /// <summary>
    /// Plays the agent's request handler: reads JSON-RPC 2.0 requests, one a line, from the file
    /// named on the command line or from standard input, passes each to the plug-in on its own
    /// task, as the agent calls it from several threads, and prints each reply on a line as it
    /// comes (a reply carries its request's id). A blank line is skipped; a request the plug-in
    /// cannot take prints its error. It exits when every request has its reply.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var wrapper = new PmeRpcServerApiWrapper();
            var replies = new List<Task>();
            using (var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    var request = line;
                    replies.Add(Task.Run(() =>
                    {
                        try
                        {
                            Console.WriteLine(wrapper.Execute(request));
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine($"error: {e.Message}");
                        }
                    }));
                }
            }
            Task.WaitAll(replies.ToArray());
            return 0;
        }
    }
}
