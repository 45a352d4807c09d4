namespace WelreNex.MikroKasa.PrireTra
{
    /// <summary>
    /// Nastavení TLS pro provoz prireTra.
    /// </summary>
    public static class PrireTraTls
    {
        /// <summary>Nic nenastavuje; verze TLS zůstává na výchozím nastavení systému.</summary>
        public static void EnsureTls12Enabled()
        {
        }
    }
}
