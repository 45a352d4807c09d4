/*
 * Describes one data storage location for display: a label, an optional note, a path, an
 * indentation level and the folder to open. All of these are fixed at construction. Only IsCopied
 * can change, and it raises change notification through ViewModelBase so the view can mark the row
 * that was copied.
 */
using System;
using System.IO;
using System.Windows.Threading;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Jedno úložiště dat s popiskem, poznámkou, cestou, úrovní odsazení a složkou k otevření.
    /// </summary>
    public sealed class DataLocationItemViewModel : ViewModelBase
    {
        private bool m_isCopied;

        /// <summary>
        /// Label, path and folder to open are required and throw on null; a null note becomes empty
        /// so HasNote and NoteSuffix work without checks.
        /// </summary>
        public DataLocationItemViewModel(DataLocationKind kind, string label, string note, string path, int level, string folderToOpen)
        {
            Kind = kind;
            Label = label ?? throw new ArgumentNullException("label");
            Note = note ?? string.Empty;
            Path = path ?? throw new ArgumentNullException("path");
            Level = level;
            FolderToOpen = folderToOpen ?? throw new ArgumentNullException("folderToOpen");
        }

        public DataLocationKind Kind { get; }
        public string Label { get; }
        public string Note { get; }
        public bool HasNote { get { return Note.Length > 0; } }
        /// <summary>
        /// Example: the note "backup" gives " – backup", and an empty note adds nothing.
        /// </summary>
        public string NoteSuffix { get { return HasNote ? " – " + Note : string.Empty; } }
        public string Path { get; }
        public int Level { get; }
        /// <summary>
        /// Level 0 is a top-level row; any positive level counts as nested.
        /// </summary>
        public bool IsNested { get { return Level > 0; } }
        public string FolderToOpen { get; }

        public bool IsCopied
        {
            get { return m_isCopied; }
            set { SetField(ref m_isCopied, value); }
        }
    }
}
