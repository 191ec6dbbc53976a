// Starts the stand-in for the EN6 dongle and the DT-987 meter (see Dongle.cs):
// dotnet run --project stubs/EN6Dongle -- <path> [reading]
using System;

namespace EN6Dongle
{
    class Program
    {
        /// <summary>
        /// Serves path until standard input ends; a line "drop" drops the meter's link.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: EN6Dongle <path> [reading]");
                return 2;
            }
            string reading = args.Length > 1 ? args[1] : "12.345";
            using (Dongle dongle = new Dongle(args[0], reading))
            {
                Console.WriteLine("EN6 dongle stand-in on " + args[0] + ", meter DT-987 " + Dongle.MeterAddress + " reading " + reading + " V DC");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "drop")
                        dongle.Drop();
                }
            }
            return 0;
        }
    }
}
