// Stand-in launcher for the Windows serial driver's event thread: runs a WinForms program's entry
// point on an STA thread with SerialEventPump raising DataReceived. Usage: SerialEventHost.exe Program.exe [args]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace SerialEventHost
{
    public static class Program
    {
        // Mono keeps the domain's setup here; AppDomain.SetupInformation hands out only a copy.
        static AppDomainSetup Setup => typeof(AppDomain).GetProperty("SetupInformationNoCopy",
            BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(AppDomain.CurrentDomain) as AppDomainSetup;

        /// <summary>Makes ConfigurationManager read the given .config file (call before anything reads configuration).</summary>
        public static void UseConfigFile(string configPath)
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configPath);   // what .NET Framework reads
            if (Setup != null) Setup.ConfigurationFile = configPath;           // what Mono reads
        }

        /// <summary>Makes AppDomain.CurrentDomain.BaseDirectory the given folder, as if the program were the entry exe.</summary>
        public static void UseBaseDirectory(string dir)
        {
            if (Setup != null) Setup.ApplicationBase = dir;
            else AppDomain.CurrentDomain.SetData("APPBASE", dir);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: SerialEventHost.exe Program.exe [args]"); return 2; }
            string exe = Path.GetFullPath(args[0]);
            UseConfigFile(exe + ".config");                  // before anything reads configuration
            UseBaseDirectory(Path.GetDirectoryName(exe) + Path.DirectorySeparatorChar);
            Assembly asm = Assembly.LoadFrom(exe);
            MethodInfo entry = asm.EntryPoint;
            object[] call = entry.GetParameters().Length == 0 ? null : new object[] { args.Skip(1).ToArray() };
            int rc = 0;
            SerialEventPump.Start();
            var ui = new Thread(() =>
            {
                try { object r = entry.Invoke(null, call); if (r is int i) rc = i; }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); rc = 1; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            SerialEventPump.Stop();
            return rc;
        }
    }
}
