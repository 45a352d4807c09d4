/*
 * Describes where the application keeps its data, for an about window. Mode texts come from
 * whether the data location is portable, and the list of locations is built once in the
 * constructor. Two commands act on one item of that list. Each command casts its parameter to
 * DataLocationItemViewModel, so any other parameter reaches its handler as null and is ignored.
 * Opening a folder first checks it through the injectable existence test. Copying a path goes
 * through the injected copy action and then marks the copied item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Input;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
   public sealed class AboutWindowViewModel : ViewModelBase
   {
      public const string CAPTION = "Umístění dat";

      private readonly IWindowService m_windowService;
      private readonly IDialogService m_dialogService;
      private readonly Action<string> m_copyText;
      /// <summary>
      /// Folder existence test. Tests can pass their own, otherwise Directory.Exists is used.
      /// </summary>
      private readonly Func<string, bool> m_directoryExists;

      public AboutWindowViewModel(AppDataLocation dataLocation, SubjectContext subject, IWindowService windowService,
                                  IDialogService dialogService, Action<string> copyText, Func<string, bool> directoryExists = null)
      {
         // dataLocation is checked by hand because it is only read here and not kept in a field.
         // subject may be null, which leaves only the program and settings entries.
         if (dataLocation == null)
            throw new ArgumentNullException(nameof(dataLocation));
         m_windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
         m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
         m_copyText = copyText ?? throw new ArgumentNullException(nameof(copyText));
         m_directoryExists = directoryExists ?? Directory.Exists;

         IsPortable = dataLocation.IsPortable;
         Locations = CreateLocations(dataLocation, subject);

         OpenFolderCommand = new RelayCommand(p => OpenFolder(p as DataLocationItemViewModel));
         CopyPathCommand = new RelayCommand(p => CopyPath(p as DataLocationItemViewModel));
      }

      public string Version => AppInfo.Version;

      public string Copyright => AppInfo.Copyright;

      public bool IsPortable { get; }

      public string ModeShortName => IsPortable ? "Přenosná" : "Standardní";

      public string ModeTitle => IsPortable ? "Přenosná verze" : "Standardní verze";

      public string ModeDescription => IsPortable
         ? "Nastavení, subjekty, seznamy tržeb i archiv jsou ve složce programu a přenášejí se s ní (USB disk, jiný počítač)."
         : "Nastavení a seznamy tržeb jsou v profilu uživatele Windows, archiv účtenek ve složce Dokumenty.";

      public string Hint => IsPortable
         ? "Certifikát EET se se složkou nepřenáší – na každém počítači ho naimportujte do Windows."
         : "Složku archivu lze změnit v Nastavení subjektu.";

      /// <summary>Umístění usnadňující orientaci v datech – vždy: program, Nastavení a subjekty; s otevřeným subjektem i Seznam tržeb a Archiv.</summary>
      public IReadOnlyList<DataLocationItemViewModel> Locations { get; }

      /// <summary>Otevře v Průzkumníku Windows složku zvoleného umístění (parametr <see cref="DataLocationItemViewModel"/>).</summary>
      public ICommand OpenFolderCommand { get; }

      /// <summary>Zkopíruje cestu zvoleného umístění do schránky (parametr <see cref="DataLocationItemViewModel"/>).</summary>
      public ICommand CopyPathCommand { get; }

      private static IReadOnlyList<DataLocationItemViewModel> CreateLocations(AppDataLocation dataLocation, SubjectContext subject)
      {
         // The program and settings entries are always present. The last constructor argument is
         // the folder OpenFolder opens, and the fourth is the path CopyPath copies.
         bool isPortable = dataLocation.IsPortable;
         var items = new List<DataLocationItemViewModel>
         {
            new DataLocationItemViewModel(DataLocationKind.Program, isPortable ? "Složka programu" : "Program",
               isPortable ? "mikroKASA.exe a značka mikroKASA.portable" : string.Empty,
               dataLocation.AppDirectory, 0, dataLocation.AppDirectory),
            new DataLocationItemViewModel(DataLocationKind.Settings, "Nastavení a subjekty",
               isPortable ? "Config" : "profil uživatele Windows", dataLocation.DataDirectory, isPortable ? 1 : 0, dataLocation.DataDirectory)
         };

         if (subject != null)
         {
            string subjectInfo = string.IsNullOrWhiteSpace(subject.Name) ? string.Empty : "subjekt " + subject.Name;
            // For the journal the copied path is the uctenky.db file inside the subject directory,
            // but the folder opened is the directory itself.
            items.Add(new DataLocationItemViewModel(DataLocationKind.Journal, "Seznam tržeb", subjectInfo,
               Path.Combine(subject.Directory, "uctenky.db"), isPortable ? 2 : 1, subject.Directory));

            // The archive path comes from the subject's current preferences and the archive root.
            // The numeric argument is 1 only in portable mode when the archive lies below
            // AppDirectory, and 0 in every other case.
            string archiveDirectory = AppPaths.GetArchiveDirectory(subject.PreferencesStore.Current, dataLocation.ArchiveRootDirectory);
            bool archiveInProgramDir = isPortable && IsUnder(archiveDirectory, dataLocation.AppDirectory);
            items.Add(new DataLocationItemViewModel(DataLocationKind.Archive, "Archiv účtenek", subjectInfo, archiveDirectory,
               archiveInProgramDir ? 1 : 0, archiveDirectory));
         }

         return items;
      }

      /// <summary>
      /// Resolves the path to a full path before the containment test. If GetFullPath rejects it
      /// (bad characters, unsupported format, too long), the archive counts as outside the program
      /// folder and the dialog still opens.
      /// </summary>
      private static bool IsUnder(string path, string directory)
      {
         try
         {
            return AppDataLocation.IsUnder(Path.GetFullPath(path), directory);
         }
         catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
         {
            return false;
         }
      }

      private void OpenFolder(DataLocationItemViewModel item)
      {
         if (item == null)
            return;

         // The archive folder may not exist yet, so it gets its own message saying it appears with
         // the first archived receipt. Any other missing folder gets a plain notice.
         if (!m_directoryExists(item.FolderToOpen))
         {
            string message = item.Kind == DataLocationKind.Archive
               ? $"Složka {item.FolderToOpen} zatím neexistuje – vznikne při prvním uložení účtenky do archivu."
               : $"Složka {item.FolderToOpen} neexistuje.";
            m_dialogService.ShowInfo(message, CAPTION);
            return;
         }

         m_windowService.OpenFolder(item.FolderToOpen);
      }

      private void CopyPath(DataLocationItemViewModel item)
      {
         if (item == null)
            return;

         try
         {
            // A copy failure reported as ExternalException, the base type of COMException, shows a
            // warning and returns before any IsCopied flag changes.
            m_copyText(item.Path);
         }
         catch (ExternalException e)
         {
            m_dialogService.ShowWarning($"Cestu se nepodařilo zkopírovat do schránky ({e.Message}).", CAPTION);
            return;
         }

         // Marks only the copied entry. Because of ReferenceEquals, an item that is not one of the
         // Locations instances clears every flag.
         foreach (DataLocationItemViewModel location in Locations)
            location.IsCopied = ReferenceEquals(location, item);
      }
   }
}
