// Stand-in for the hub, the person's desktop assistant: started from a console, it serves the
// drivers and sends them the requests typed on its input.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rensaren.Hub {
    public static class Program {
        public static int Main(string[] args) {
            string pipeName = null, refuse = null;
            var forbid = new List<string>();
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--refuse" && i + 1 < args.Length) refuse = args[++i];
                else if (args[i] == "--forbid" && i + 1 < args.Length)
                    forbid.AddRange(args[++i].Split(',').Select(op => op.Trim()).Where(op => op.Length > 0));
                else if (pipeName == null && !args[i].StartsWith("--")) pipeName = args[i];
                else {
                    Console.Error.WriteLine("usage: Hub.exe <pipe-name> [--refuse REASON] [--forbid OP,OP]");
                    return 2;
                }
            }
            if (pipeName == null) pipeName = "rensaren-hub";
            var output = Console.Out;
            output = System.IO.TextWriter.Synchronized(output);
            using (var hub = new HubServer(pipeName, refuse, forbid, output)) {
                string file = hub.WriteEndpoint(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                hub.Start();
                output.WriteLine("Hub stand-in: serving \\\\.\\pipe\\" + pipeName + "; endpoint file " + file
                    + (refuse != null ? "; refusing hello with " + refuse : "")
                    + (forbid.Count > 0 ? "; forbidding " + string.Join(",", forbid) : ""));
                output.WriteLine("Type a request as: method {json params}, or quit.");
                string line;
                while ((line = Console.ReadLine()) != null) {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    if (line == "quit") break;
                    int space = line.IndexOf(' ');
                    string method = space < 0 ? line : line.Substring(0, space);
                    string parameters = space < 0 ? "" : line.Substring(space + 1);
                    IDictionary<string, object> reply;
                    try {
                        reply = hub.Request(method, parameters, TimeSpan.FromSeconds(60));
                    } catch (ArgumentException error) {
                        output.WriteLine("!! the params are not JSON: " + error.Message);
                        continue;
                    }
                    if (reply == null) output.WriteLine("!! no driver connected, or no reply within 60 s");
                }
            }
            return 0;
        }
    }
}
