// Stand-in for Word: the program. It loads the add-in, opens the documents named on the command
// line and reads commands from its input, running each on the main thread, where Word's message
// loop runs and the add-in marshals its work.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Rensaren.WordStandIn {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            var standIn = new StandIn();
            var loop = new Control();
            loop.CreateControl();
            standIn.Start(args);
            Console.WriteLine("Word stand-in: " + standIn.App.Open.Count + " document(s) open; type help");
            var input = new Thread(() => {
                string line;
                while (!standIn.Quit && (line = Console.ReadLine()) != null) {
                    string command = line;
                    Console.WriteLine((string)loop.Invoke(new Func<string>(() => standIn.Run(command))));
                }
                if (!standIn.Quit) loop.Invoke(new Func<string>(() => standIn.Run("quit")));
                loop.BeginInvoke(new Action(Application.ExitThread));
            }) { IsBackground = true };
            input.Start();
            Application.Run();
            return 0;
        }
    }
}
