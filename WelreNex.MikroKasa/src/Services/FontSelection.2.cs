using System.Drawing;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Výsledek výběru písma v systémovém dialogu – název rodiny písma a velikost.
    /// </summary>
    public sealed class FontSelection
    {
        /// <summary>
        /// Size is in points.
        /// </summary>
        public FontSelection(string name, float size)
        {
            Name = name;
            Size = size;
        }

        /// <summary>Název rodiny písma.</summary>
        public string Name { get; }

        /// <summary>Velikost písma v bodech.</summary>
        public float Size { get; }
    }
}
