// Stand-in for the EET receipt-recording service: console entry point.
// Usage: dotnet run --project stubs/EetService -- <port>
using System;
using System.Globalization;
using System.Threading;

namespace EetService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Použití: EetService <port>");
                return 2;
            }

            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            using (EetStandInService service = new EetStandInService(port))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                service.Start();
                Console.WriteLine("Náhradní služba EET běží na " + service.Url + " (ukončení Ctrl+C).");
                Console.WriteLine("Nastavte MIKROKASA_EET_URL=" + service.Url);
                stop.Wait();
            }
            return 0;
        }
    }
}
