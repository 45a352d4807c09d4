using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Dialog Nápověda &gt; O programu: verze, autorská práva a umístění dat
    /// (kde je nastavení, seznam tržeb a archiv účtenek, v jakém režimu program běží)
    /// s tlačítky Otevřít složku a Kopírovat cestu.
    /// </summary>
    public sealed class AboutWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Title for the info and warning dialogs raised by the two commands.
        /// </summary>
        public const string CAPTION = "Umístění dat";

        private readonly IWindowService m_windowService;
        private readonly IDialogService m_dialogService;
        /// <summary>
        /// Clipboard writer; CopyPath reports an ExternalException from it as a warning instead of
        /// letting it propagate.
        /// </summary>
        private readonly Action<string> m_copyText;
        /// <summary>
        /// Directory check used only by OpenFolder before it asks the window service to open
        /// anything.
        /// </summary>
        private readonly Func<string, bool> m_directoryExists;

        /// <param name="subject">
        /// Kam ukazovat položky závislé na subjektu (seznam tržeb a archiv účtenek);
        /// null = jen položky program a nastavení.
        /// </param>
        /// <param name="copyText">Zápis textu do schránky.</param>
        /// <param name="directoryExists">Existence složky (null = Directory.Exists).</param>
        public AboutWindowViewModel(
            AppDataLocation dataLocation,
            SubjectContext subject,
            IWindowService windowService,
            IDialogService dialogService,
            Action<string> copyText,
            Func<string, bool> directoryExists = null)
        {
            // dataLocation is only read here and never stored, so it is checked first; subject, by
            // contrast, may be null.
            if (dataLocation == null) {
                throw new ArgumentNullException("dataLocation");
            }
            m_windowService = windowService ?? throw new ArgumentNullException("windowService");
            m_dialogService = dialogService ?? throw new ArgumentNullException("dialogService");
            m_copyText = copyText ?? throw new ArgumentNullException("copyText");
            // A null argument falls back to the real Directory.Exists; passing a delegate replaces
            // the file-system check.
            m_directoryExists = directoryExists ?? Directory.Exists;

            IsPortable = dataLocation.IsPortable;
            Locations = CreateLocations(dataLocation, subject);

            // The parameter is cast with as, so anything other than a DataLocationItemViewModel
            // becomes null, which both handlers ignore.
            OpenFolderCommand = new RelayCommand(parameter => OpenFolder(parameter as DataLocationItemViewModel));
            CopyPathCommand = new RelayCommand(parameter => CopyPath(parameter as DataLocationItemViewModel));
        }

        public string Version => AppInfo.Version;

        public string Copyright => AppInfo.Copyright;

        public bool IsPortable { get; }

        /// <summary>Režim v řádku vedle názvu programu (hlavička okna).</summary>
        public string ModeShortName => IsPortable ? "Přenosná" : "Standardní";

        /// <summary>Jméno režimu v detailu umístění.</summary>
        public string ModeTitle => IsPortable ? "Přenosná verze" : "Standardní verze";

        public string ModeDescription => IsPortable
            ? "Nastavení, subjekty, seznamy tržeb i archiv jsou ve složce programu "
              + "a přenášejí se s ní (USB disk, jiný počítač)."
            : "Nastavení a seznamy tržeb jsou v profilu uživatele Windows, archiv účtenek ve složce Dokumenty.";

        public string Hint => IsPortable
            ? "Certifikát EET se se složkou nepřenáší – na každém počítači ho naimportujte do Windows."
            : "Složku archivu lze změnit v Nastavení subjektu.";

        public IReadOnlyList<DataLocationItemViewModel> Locations { get; }

        public ICommand OpenFolderCommand { get; }

        public ICommand CopyPathCommand { get; }

        /// <summary>
        /// Always adds the program and settings rows; the journal and archive rows are added only
        /// when a subject is given. The numeric argument differs by mode and, for the archive, by
        /// where the archive lies.
        /// </summary>
        private static IReadOnlyList<DataLocationItemViewModel> CreateLocations(
            AppDataLocation dataLocation, SubjectContext subject)
        {
            bool portable = dataLocation.IsPortable;
            var list = new List<DataLocationItemViewModel>();

            // The program row uses AppDirectory both as the displayed path and as the folder to
            // open; its description is filled only in portable mode.
            list.Add(new DataLocationItemViewModel(
                DataLocationKind.Program,
                portable ? "Složka programu" : "Program",
                portable ? "mikroKASA.exe a značka mikroKASA.portable" : string.Empty,
                dataLocation.AppDirectory, 0, dataLocation.AppDirectory));

            list.Add(new DataLocationItemViewModel(
                DataLocationKind.Settings,
                "Nastavení a subjekty",
                portable ? "Config" : "profil uživatele Windows",
                dataLocation.DataDirectory, portable ? 1 : 0, dataLocation.DataDirectory));

            // Without a subject the dialog lists just two rows.
            if (subject == null) {
                return list;
            }

            // A blank or whitespace name gives an empty description rather than a bare "subjekt "
            // prefix.
            string subjectName = string.IsNullOrWhiteSpace(subject.Name) ? string.Empty : "subjekt " + subject.Name;

            // The displayed path is the journal file, but the folder to open is the subject
            // directory, because OpenFolder checks FolderToOpen as a directory and a file path
            // would fail that check.
            list.Add(new DataLocationItemViewModel(
                DataLocationKind.Journal,
                "Seznam tržeb",
                subjectName,
                Path.Combine(subject.Directory, SubjectManager.JOURNAL_FILE_NAME),
                portable ? 2 : 1, subject.Directory));

            // The archive folder comes from the subject's current preferences together with the
            // archive root, so it reflects a folder changed in subject settings.
            string archiveDirectory = AppPaths.GetArchiveDirectory(
                subject.PreferencesStore.Current, dataLocation.ArchiveRootDirectory);
            // Přenosná verze s archivem uvnitř složky programu.
            bool insideProgram = portable && IsUnder(archiveDirectory, dataLocation.AppDirectory);
            list.Add(new DataLocationItemViewModel(
                DataLocationKind.Archive,
                "Archiv účtenek",
                subjectName,
                archiveDirectory, insideProgram ? 1 : 0, archiveDirectory));

            return list;
        }

        /// <summary>
        /// The path is made absolute before delegating to AppDataLocation.IsUnder. A path that
        /// GetFullPath rejects counts as not inside, so building the list does not throw for a
        /// malformed archive setting.
        /// </summary>
        private static bool IsUnder(string path, string directory)
        {
            try {
                return AppDataLocation.IsUnder(Path.GetFullPath(path), directory);
            } catch (ArgumentException) {
                return false;
            } catch (NotSupportedException) {
                return false;
            } catch (PathTooLongException) {
                return false;
            }
        }

        private void OpenFolder(DataLocationItemViewModel item)
        {
            if (item == null) {
                return;
            }
            // A missing archive folder gets a message saying it will appear with the first
            // archived receipt; any other missing folder just gets a "does not exist" message, and
            // nothing is opened.
            if (!m_directoryExists(item.FolderToOpen)) {
                string reason = item.Kind == DataLocationKind.Archive
                    ? "Složka " + item.FolderToOpen + " zatím neexistuje"
                        + " – vznikne při prvním uložení účtenky do archivu."
                    : "Složka " + item.FolderToOpen + " neexistuje.";
                m_dialogService.ShowInfo(reason, CAPTION);
                return;
            }

            m_windowService.OpenFolder(item.FolderToOpen);
        }

        private void CopyPath(DataLocationItemViewModel item)
        {
            if (item == null) {
                return;
            }

            // Only ExternalException is caught; after the warning the method returns, leaving the
            // IsCopied markers unchanged.
            try {
                m_copyText(item.Path);
            } catch (System.Runtime.InteropServices.ExternalException exception) {
                m_dialogService.ShowWarning("Cestu se nepodařilo zkopírovat do schránky (" + exception.Message + ").", CAPTION);
                return;
            }

            // After a successful copy only the passed row is marked and all others are reset. If
            // the item is not in Locations, every row ends up unmarked.
            foreach (DataLocationItemViewModel candidate in Locations) {
                candidate.IsCopied = object.ReferenceEquals(candidate, item);
            }
        }
    }
}
