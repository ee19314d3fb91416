// Stand-in for PowerPoint: the console program. It loads the add-in, opens the files named on the
// command line, runs a Windows Forms message loop on its main thread (the add-in marshals onto
// it) and runs each line typed on its input there.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Rensaren.PowerPointStandIn {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            TextWriter output = TextWriter.Synchronized(Console.Out);
            StandIn standIn = new StandIn(output);
            standIn.Start("RensarenPowerPointDriver", "Rensaren.PowerPointDriver");
            output.WriteLine("PowerPoint stand-in: the add-in is loaded. Type help for the commands.");
            foreach (string file in args) output.Write(standIn.Run("open " + file));
            Control pump = new Control();
            pump.CreateControl();
            Thread reader = new Thread(() => {
                string line;
                while (!standIn.Finished && (line = Console.ReadLine()) != null) {
                    string command = line;
                    output.Write((string)pump.Invoke((Func<string>)(() => standIn.Run(command))));
                }
                // The end of the input closes PowerPoint as quit does.
                pump.BeginInvoke((Action)(() => { standIn.Quit(); Application.ExitThread(); }));
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();
            Application.Run();
            return 0;
        }
    }
}
