using System;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Položka okna umístění dat: složka nebo soubor aplikace.
    /// </summary>
    public sealed class DataLocationItemViewModel : ViewModelBase
    {
        private bool m_isCopied;

        /// <summary>
        /// Postaví položku umístění dat.
        /// </summary>
        public DataLocationItemViewModel(DataLocationKind kind, string label, string note, string path, int level, string folderToOpen)
        {
            this.Kind = kind;
            // Label, path and folder to open are required. A missing note becomes an empty string,
            // so HasNote and NoteSuffix never deal with null.
            this.Label = label ?? throw new ArgumentNullException(nameof(label));
            this.Note = note ?? string.Empty;
            this.Path = path ?? throw new ArgumentNullException(nameof(path));
            // Any level above 0 counts as nested. No upper limit is enforced.
            this.Level = level;
            this.FolderToOpen = folderToOpen ?? throw new ArgumentNullException(nameof(folderToOpen));
        }

        /// <summary>
        /// Druh položky.
        /// </summary>
        public DataLocationKind Kind { get; }

        /// <summary>
        /// Zobrazovaný popis položky.
        /// </summary>
        public string Label { get; }

        /// <summary>
        /// Poznámka k položce.
        /// </summary>
        public string Note { get; }

        /// <summary>
        /// Poznámka je neprázdná.
        /// </summary>
        public bool HasNote { get { return Note.Length > 0; } }

        /// <summary>
        /// Poznámka s pomlčkou pro zobrazení za popiskem.
        /// </summary>
        public string NoteSuffix { get { return HasNote ? " – " + Note : string.Empty; } }

        /// <summary>
        /// Celá cesta ke složce nebo souboru.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Úroveň odsazení položky.
        /// </summary>
        public int Level { get; }

        /// <summary>
        /// Položka je vnořená pod jinou položkou.
        /// </summary>
        public bool IsNested { get { return Level > 0; } }

        /// <summary>
        /// Složka, která se pro položku otevře.
        /// </summary>
        public string FolderToOpen { get; }

        /// <summary>
        /// Položka byla zkopírována.
        /// </summary>
        public bool IsCopied
        {
            get { return this.m_isCopied; }
            // The change is raised only when the value differs, so repeated copies of the same
            // item do not re-notify.
            set { SetField(ref this.m_isCopied, value); }
        }
    }
}
