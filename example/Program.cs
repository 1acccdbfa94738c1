using System;
using System.IO;
using PME.RpcServerApiWrapper;

namespace PME.Example
{
    /// <summary>
    /// Plays the agent's request handler: reads JSON-RPC 2.0 requests, one a line, from the file
    /// named on the command line or from standard input, passes each to the plug-in and prints
    /// each reply on a line. A blank line is skipped; a request the plug-in cannot take prints its
    /// error and the next line is read.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var wrapper = new PmeRpcServerApiWrapper();
            using (var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    try
                    {
                        Console.WriteLine(wrapper.Execute(line));
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"error: {e.Message}");
                    }
                }
            }
            return 0;
        }
    }
}
