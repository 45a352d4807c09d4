/*
 * Eet sender settings: certificate thumbprint, log file path and a hint text.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public sealed class EetSenderConfiguration : SenderConfiguration
    {
        public string CertificateThumbprint { get; set; }

        public string LogFilePath { get; set; }

        public string CertificateNotFoundHint { get; set; }
    }
}
