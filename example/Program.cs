// The example host: a console program doing the host application's part for the annotation
// plug-in. Usage: AnnotationHost.exe [AppName]; commands are read one a line from standard input.
using System;

namespace AnnotationHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Host host = new Host(args.Length > 0 ? args[0] : "EchoSounder", "AnnotationManager.cfg", Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && host.Run(line))
            {
            }
            host.Shutdown();
            return 0;
        }
    }
}
