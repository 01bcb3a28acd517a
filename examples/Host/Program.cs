// Stands in for the trading terminal that loads TalveLia.dll: it makes the host's calls, in its order, and no more.
using System;
using System.Globalization;
using TalveLia;

namespace Host
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // initek runs first; it loads Json.NET from an embedded resource.
            MainDll.initek();
            Console.WriteLine("License: " + MainDll.License(args.Length > 0 ? args[0] : "", true));
            Console.WriteLine("Status: " + MainDll.getStatus());
            Console.WriteLine("AccessKey: " + MainDll.getAccessKey());
            for (int i = 1; i < args.Length; i++)
            {
                // Each later argument holds four comma-separated numbers; invariant culture makes
                // the decimal point locale-proof.
                double[] bar = Array.ConvertAll(args[i].Split(','), v => double.Parse(v, CultureInfo.InvariantCulture));
                for (int lp = 1; lp <= 8; lp++)
                {
                    Console.WriteLine(args[i] + " line " + lp + ": " + MainDll.getValue(lp, bar[0], bar[1], bar[2], bar[3]));
                }
            }
        }
    }
}
