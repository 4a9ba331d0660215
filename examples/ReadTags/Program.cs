using System;
using LanmeBex;

namespace ReadTags
{
    /// <summary>
    /// Reads the tags a two-antenna reader sees: dotnet run --project examples/ReadTags [-- address]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1";
            Reader rd = Reader.Create(address, Region.NA, 2);
            rd.ParamSet("ReadPlan", new SimpleReadPlan(new int[] { 1, 2 }));
            foreach (TagReadData tag in rd.Read(500))
                Console.WriteLine("{0}  antenna {1}  RSSI {2}", tag.EPCString, tag.Antenna, tag.Rssi);
            rd.Disconnect();
        }
    }
}
