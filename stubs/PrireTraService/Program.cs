// Stand-in for the prireTra service (accounting drafts API): starts PrireTraService on 127.0.0.1.
// Usage: WelreNex.MikroKasa.Stubs.PrireTraService <port> [apiKey]   (port 0 = any free port;
// without apiKey the key is read from the environment variable MIKROKASA_PRIRETRA_API_KEY).
using System;
using System.Threading;

namespace WelreNex.MikroKasa.Stubs
{
    public static class Program
    {
        public const string API_KEY_VARIABLE = "MIKROKASA_PRIRETRA_API_KEY";

        public static int Main(string[] args)
        {
            int port;
            string apiKey = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable(API_KEY_VARIABLE);
            if (args.Length < 1 || !int.TryParse(args[0], out port) || string.IsNullOrWhiteSpace(apiKey))
            {
                Console.Error.WriteLine("Usage: WelreNex.MikroKasa.Stubs.PrireTraService <port> [apiKey]  (or set " + API_KEY_VARIABLE + ")");
                return 2;
            }

            PrireTraService service = PrireTraService.Start(port, apiKey);
            Console.WriteLine("prireTra stand-in listening on " + service.Url + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
