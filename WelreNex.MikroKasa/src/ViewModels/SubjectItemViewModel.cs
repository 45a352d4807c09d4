using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// ViewModel polozky subjektu v seznamu rozbalovaciho prepinace.
    /// </summary>
    public sealed class SubjectItemViewModel
    {
        public SubjectItemViewModel(string id, string name, bool isActive)
        {
            // The id is required; a missing name shows as empty text.
            Id = id ?? throw new System.ArgumentNullException(nameof(id));
            Name = name ?? string.Empty;
            IsActive = isActive;
        }

        /// <summary>
        /// Identifikator subjektu.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Zobrazovany nazev subjektu.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Je tento subjekt aktivni.
        /// </summary>
        public bool IsActive { get; }

        /// <summary>
        /// A list or combo box without an item template shows this text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
