// Stand-in for Excel: started from a console, it loads the Excel add-in, opens the workbook files
// named on its command line and runs the commands typed on its input.
using System;
using System.Text;
using System.Threading;

namespace Rensaren.ExcelStandIn {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            Console.OutputEncoding = new UTF8Encoding(false);
            var excel = new ExcelThread();
            var output = System.IO.TextWriter.Synchronized(Console.Out);
            excel.Loop(() => {
                output.WriteLine("Excel stand-in with the add-in " + ExcelShell.ProgId + " loaded. Commands: " + ExcelShell.Help);
                foreach (string file in args) output.WriteLine(excel.Shell.Run("open " + file));
                // Commands are read off the main thread and queued onto it, so a dialog the
                // add-in shows can be answered by the next command typed.
                new Thread(() => {
                    string line;
                    while ((line = Console.ReadLine()) != null) {
                        var done = excel.Post(line, output.WriteLine);
                        if (line.Trim() == "quit") { done.AsyncWaitHandle.WaitOne(); return; }
                    }
                    excel.Post("quit", output.WriteLine);
                }) { IsBackground = true }.Start();
            });
            return 0;
        }
    }
}
