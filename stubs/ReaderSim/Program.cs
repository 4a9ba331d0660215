/*
 * Reads arguments as flag-value pairs (each --tag adds one, other repeated flags keep the last),
 * configures a Device, starts it, then blocks forever.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderSim
{
    /// <summary>
    /// dotnet run --project stubs/ReaderSim -- [--ip 127.0.0.1] [--board arm7|serial|integrated] [--ports 2]
    ///     [--model 00] [--gpi bits] [--tag EPCHEX]...
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string ip = "127.0.0.1";
            List<string> tags = new List<string>();
            Dictionary<string, string> opts = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--tag")
                    tags.Add(args[i + 1]);
                else
                    opts[args[i]] = args[i + 1];
            }
            Device dev = new Device(tags.Count > 0 ? tags : null);
            if (opts.ContainsKey("--ip")) ip = opts["--ip"];
            if (opts.ContainsKey("--board")) dev.Board = opts["--board"];
            if (dev.Board == "integrated") { dev.Board = "arm7"; dev.Integrated = true; }
            if (opts.ContainsKey("--ports")) dev.Ports = int.Parse(opts["--ports"]);
            if (opts.ContainsKey("--model")) dev.Model = Convert.ToByte(opts["--model"], 16);
            if (opts.ContainsKey("--gpi")) dev.Gpi = Convert.ToByte(opts["--gpi"], 16);
            dev.Start(ip);
            Console.WriteLine("reader stand-in on " + ip + ":8080, board " + dev.Board + ", " + dev.Tags.Count + " tags");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
