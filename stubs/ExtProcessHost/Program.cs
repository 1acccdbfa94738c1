// Replacement of the maker's external-process host: the child program that
// MspPlatform.ExtProcessWrapper.ExtProcess starts as "MspPlatform.ExtProcessHost.exe <request>
// <reply>". It reads the request file {"AssemblyPath", "TypeName", "Input"}, loads the runner's
// assembly by path (its dependencies are looked up beside it), creates the runner with its
// parameterless constructor, calls IExtProcessRunner.RunFromExtProcess with the input and writes
// the reply file: {"Data"} or {"ExceptionType", "ExceptionFullName", "ExceptionMessage",
// "ExceptionText"}. No settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MspPlatform.Contracts.ExtProcess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MspPlatform.ExtProcessHost
{
    public static class Program
    {
        /// <summary>
        /// Runs the runner named in the request file and writes the reply file. The exit code is 0
        /// when the runner returned, 1 when it threw and 2 when no reply could be written.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: MspPlatform.ExtProcessHost.exe <request file> <reply file>");
                return 2;
            }
            JObject reply;
            var exitCode = 0;
            try
            {
                var request = JObject.Parse(File.ReadAllText(args[0]));
                var data = Run(request);
                reply = new JObject { ["Data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data) };
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                reply = new JObject
                {
                    ["ExceptionType"] = e.GetType().AssemblyQualifiedName,
                    ["ExceptionFullName"] = e.GetType().FullName,
                    ["ExceptionMessage"] = e.Message,
                    ["ExceptionText"] = e.ToString()
                };
                exitCode = 1;
            }
            try
            {
                File.WriteAllText(args[1], reply.ToString(Formatting.None));
                return exitCode;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Couldn't write the reply file: " + e);
                return 2;
            }
        }

        private static object Run(JObject request)
        {
            var assemblyPath = request.Value<string>("AssemblyPath");
            var folder = Path.GetDirectoryName(Path.GetFullPath(assemblyPath));
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => Resolve(folder, new AssemblyName(e.Name));
            var assembly = Assembly.LoadFrom(assemblyPath);
            var type = assembly.GetType(request.Value<string>("TypeName"), true);
            var runner = (IExtProcessRunner)Activator.CreateInstance(type, true);
            var input = request["Input"]?.ToObject<Dictionary<string, object>>() ?? new Dictionary<string, object>();
            return runner.RunFromExtProcess(input);
        }

        /// <summary>
        /// An assembly already loaded under that name, else the dll or exe of that name in the
        /// runner's folder, whatever its version.
        /// </summary>
        private static Assembly Resolve(string folder, AssemblyName name)
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null)
            {
                return loaded;
            }
            foreach (var extension in new[] { ".dll", ".exe" })
            {
                var path = Path.Combine(folder, name.Name + extension);
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }
    }
}
