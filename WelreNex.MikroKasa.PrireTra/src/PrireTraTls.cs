using System.Net;

namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>Klasický .NET Framework nemusí mít TLS 1.2 standardně zapnuté.</summary>
    public static class PrireTraTls
    {
        public static void EnsureTls12Enabled()
        {
            // OR adds TLS 1.2 and keeps the protocols already enabled. The setting is process-wide
            // and applies to later connections.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
