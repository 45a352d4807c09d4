namespace WelreNex.MikroKasa.Services
{
    /// <summary>Výsledek výběru tiskového fontu v systémovém dialogu.</summary>
    public sealed class FontSelection
    {
        /// <summary>
        /// Name and size are stored as given, without range checks.
        /// </summary>
        public FontSelection(string name, float size)
        {
            Name = name;
            Size = size;
        }

        public string Name { get; }
        public float Size { get; }
    }
}
