// Stand-in for the BMS board: entry point that serves BmsBoard on a serial device path.
using System;
using System.IO;
using System.Threading;

namespace BmsDevice
{
    public static class Program
    {
        // Usage: BmsDevice.exe PATH [RS232] [--addr N] [-v]
        //   PATH  the device end of a pty pair
        //   RS232 answer the RS232 file code; the default address is then 1 (the first pack number)
        public static int Main(string[] args)
        {
            string path = null;
            bool rs232 = false, verbose = false;
            int addr = -1;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Equals("RS232", StringComparison.OrdinalIgnoreCase) || a == "--rs232") rs232 = true;
                else if (a == "--addr" && i + 1 < args.Length) addr = int.Parse(args[++i]);
                else if (a == "-v") verbose = true;
                else path = a;
            }
            var board = new BmsBoard((byte)(addr >= 0 ? addr : rs232 ? 1 : 0), rs232);
            TextWriter log = verbose ? Console.Error : null;
            Console.Error.WriteLine("BmsDevice: address {0}, {1}, on {2}", board.Address, rs232 ? "RS232" : "RS485", path);
            while (true)
            {
                try
                {
                    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                    using (var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                        board.Serve(input, output, log);
                }
                catch (IOException e) { if (verbose) Console.Error.WriteLine("BmsDevice: " + e.Message); }
                Thread.Sleep(200);   // the pty went away or hung up: open it again
            }
        }
    }
}
