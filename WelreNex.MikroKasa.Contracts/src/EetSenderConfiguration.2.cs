namespace WelreNex.MikroKasa.Contracts
{
    /// <summary>
    /// Nastavení předání do EET.
    /// </summary>
    public sealed class EetSenderConfiguration : SenderConfiguration
    {
        /// <summary>
        /// Otisk certifikátu.
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Cesta k záznamu komunikace.
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// Nápověda při nenalezeném certifikátu.
        /// </summary>
        public string CertificateNotFoundHint { get; set; }
    }
}
