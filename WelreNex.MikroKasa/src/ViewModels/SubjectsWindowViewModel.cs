/*
 * Lists the subjects held by the app's subject manager as item view models and lets the user
 * create, duplicate, rename, delete and switch the active subject through commands. Each command
 * asks the user through the dialog service, runs the manager call inside Execute, and then calls
 * Refresh with the id that should stay selected. Execute turns any exception into an error dialog
 * and a default result. Refresh rebuilds the whole list and reads the active id again, so
 * IsActive, CanDelete and CanActivateSelected always follow the manager's current state. Creating
 * and duplicating both end in OfferPreferences, which may activate the new subject and open its
 * preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// ViewModel okna „Subjekty“.
    /// </summary>
    public sealed class SubjectsWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Caption for the error dialogs raised by Execute and for the info and confirm dialogs
        /// after a delete or create.
        /// </summary>
        private const string CAPTION = "Subjekty";

        private readonly IAppContext m_appContext;
        /// <summary>
        /// When false, OfferPreferences still offers activation but never opens the preferences
        /// window, and its question is worded differently.
        /// </summary>
        private readonly bool m_canOpenPreferences;

        /// <summary>
        /// Stays null until the constructor's Refresh runs, and CanDelete reads its Count.
        /// </summary>
        private IReadOnlyList<SubjectItemViewModel> m_subjects;

        private SubjectItemViewModel m_selectedSubject;

        /// <summary>
        /// canActivate is fixed for the life of this view model; it controls CanActivateSelected,
        /// the hint and the branch taken in OfferPreferences.
        /// </summary>
        public SubjectsWindowViewModel(IAppContext appContext, bool canActivate, bool canOpenPreferences = true)
        {
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            CanActivate = canActivate;
            m_canOpenPreferences = canOpenPreferences;

            NewCommand = new RelayCommand(CreateSubject);
            // Duplicate and Rename need only a selection, while Delete and Activate also go
            // through CanDelete and CanActivateSelected, which check IsActive and the list size.
            DuplicateCommand = new RelayCommand(DuplicateSubject, () => SelectedSubject != null);
            RenameCommand = new RelayCommand(RenameSubject, () => SelectedSubject != null);
            DeleteCommand = new RelayCommand(DeleteSubject, () => CanDelete);
            ActivateCommand = new RelayCommand(ActivateSelected, () => CanActivateSelected);

            // Must run last: it fills Subjects and selects the active subject, and CanDelete would
            // fail on a null list before this.
            Refresh(SubjectManager.ActiveSubjectId);
        }

        /// <summary>Seznam subjektů.</summary>
        public IReadOnlyList<SubjectItemViewModel> Subjects
        {
            get { return m_subjects; }
            private set { SetField(ref m_subjects, value); }
        }

        /// <summary>Vybraný záznam.</summary>
        public SubjectItemViewModel SelectedSubject
        {
            get { return m_selectedSubject; }
            set
            {
                // SetField returns true only when the reference really changes, so the dependent
                // flags are raised again only then.
                if (SetField(ref m_selectedSubject, value))
                {
                    OnPropertyChanged(nameof(CanDelete));
                    OnPropertyChanged(nameof(CanActivateSelected));
                }
            }
        }

        /// <summary>Lze aktivovat jiný subjekt.</summary>
        public bool CanActivate { get; }

        /// <summary>Vysvětlení, proč ostatní subjekty nelze aktivovat (null, pokud lze).</summary>
        public string ActivateHint
        {
            get
            {
                return CanActivate
                    ? null
                    : "Jiný subjekt lze aktivovat jen tehdy, když rozpracovaná účtenka neobsahuje žádné položky.";
            }
        }

        /// <summary>Hint je vidět jen v režimu omezené aktivace.</summary>
        public bool IsActivateHintVisible
        {
            get { return !CanActivate; }
        }

        /// <summary>Lze smazat vybraný záznam (ne aktivní ani poslední subjekt).</summary>
        public bool CanDelete
        {
            // The active subject is protected, and so is a single remaining subject. For example,
            // with two subjects where A is active, only B can be deleted; once only A is left,
            // nothing can be deleted.
            get { return SelectedSubject != null && !SelectedSubject.IsActive && Subjects.Count > 1; }
        }

        /// <summary>Lze přepnout na vybraný záznam (pokud je přepínání povolené).</summary>
        public bool CanActivateSelected
        {
            // When CanActivate is false, this is false for every row, whatever is selected.
            get { return CanActivate && SelectedSubject != null && !SelectedSubject.IsActive; }
        }

        public RelayCommand NewCommand { get; }
        public RelayCommand DuplicateCommand { get; }
        public RelayCommand RenameCommand { get; }
        public RelayCommand DeleteCommand { get; }
        public RelayCommand ActivateCommand { get; }

        private ISubjectManager SubjectManager
        {
            get { return m_appContext.SubjectManager; }
        }

        /// <summary>Uloží polohu a velikost okna.</summary>
        public void SaveWindowPlacement(int left, int top, int width, int height)
        {
            // Replaces the whole stored placement and writes the settings out at once.
            m_appContext.AppSettingsStore.Current.SubjectsWindow = new WindowPlacement(left, top, width, height, false);
            m_appContext.AppSettingsStore.Save();
        }

        private void CreateSubject()
        {
            // PromptName returns null on cancel; otherwise it returns a trimmed name that no other
            // subject uses.
            string name = PromptName("Zadejte název nového subjektu:", "Nový subjekt", string.Empty);
            if (name == null)
            {
                return;
            }

            // Execute returns null if Create threw, and the error has already been shown, so the
            // list is then left as it is.
            SubjectInfo subject = Execute(() => SubjectManager.Create(name), "Subjekt se nepodařilo vytvořit.");
            if (subject != null)
            {
                Refresh(subject.Id);
                OfferPreferences(subject);
            }
        }

        private void DuplicateSubject()
        {
            SubjectItemViewModel source = SelectedSubject;
            if (source == null)
            {
                return;
            }

            // The suggested name is the source name with " (kopie)" appended. No exceptId is
            // passed, because the copy is a new subject and must not reuse any existing name,
            // including the source's.
            string name = PromptName(
                "Zadejte název kopie subjektu „" + source.Name + "“ (kopie nepřebírá DIČ, číslování začne od 1 a účtenky se budou archivovat do vlastní složky):",
                "Duplikovat subjekt", source.Name + " (kopie)");
            if (name == null)
            {
                return;
            }

            SubjectInfo subject = Execute(() => SubjectManager.Duplicate(source.Id, name), "Subjekt se nepodařilo duplikovat.");
            if (subject != null)
            {
                Refresh(subject.Id);
                OfferPreferences(subject);
            }
        }

        private void RenameSubject()
        {
            SubjectItemViewModel subject = SelectedSubject;
            if (subject == null)
            {
                return;
            }

            // Passing the subject's own id as exceptId lets the user confirm the unchanged name
            // without it counting as a conflict with itself.
            string name = PromptName("Zadejte nový název subjektu:", "Přejmenovat subjekt", subject.Name, subject.Id);
            if (name == null)
            {
                return;
            }

            // The archive move is offered only when the manager returns rename info and the old
            // folder exists. In every other case, and when the user picks Cancel, moveArchive is
            // false.
            ArchiveRename renameInfo = SubjectManager.GetArchiveRename(subject.Id, name);
            bool moveArchive = renameInfo != null && renameInfo.OldDirectoryExists &&
                m_appContext.DialogService.Confirm("Přejmenovat i složku archivu účtenek, aby odpovídala novému názvu subjektu?\n\n"
                    + "Z: " + renameInfo.OldDirectory + "\n"
                    + "Na: " + renameInfo.NewDirectory + "\n\n"
                    + "Účtenky se přesunou do nové složky. Při volbě Storno zůstane archiv ve stávající složce.",
                    "Přejmenovat subjekt");

            // The result is ignored, and Refresh runs even after a failure so the list shows
            // whatever the manager now holds.
            Execute(() =>
            {
                SubjectManager.Rename(subject.Id, name, moveArchive);
                return true;
            }, "Subjekt se nepodařilo přejmenovat.");

            Refresh(subject.Id);
        }

        private void DeleteSubject()
        {
            SubjectItemViewModel subject = SelectedSubject;
            // Checked again here because the command can run on a stale state; this keeps the
            // active or last subject from being deleted.
            if (!CanDelete)
            {
                return;
            }

            // The context is read before deleting so the confirmation can name the subject folder.
            // A blank SaveReceiptPath means the journal copy goes to the default archive folder;
            // otherwise it goes to that custom path.
            SubjectContext context = SubjectManager.GetContext(subject.Id);
            string customArchivePath = context.PreferencesStore.Current.SaveReceiptPath;
            string tail = string.IsNullOrWhiteSpace(customArchivePath)
                ? "\n\nArchiv vystavených účtenek se nemaže, kopie seznamu tržeb se před smazáním uloží do výchozí složky archivu subjektu."
                : "\n\nArchiv vystavených účtenek ve složce " + customArchivePath + " zůstane zachován, kopie seznamu tržeb se před smazáním uloží do této složky.";

            string prompt = "Opravdu chcete smazat subjekt „" + subject.Name + "“?\n\nSmaže se jeho nastavení (včetně číslování účtenek), "
                + "seznam tržeb (databáze vystavených účtenek) a soubory ve složce " + context.Directory + "." + tail;

            if (!m_appContext.DialogService.Confirm(prompt, "Smazání subjektu"))
            {
                return;
            }

            // Filled inside the closure with the path that Delete returns for the journal backup.
            string journalBackupPath = null;
            bool deleted = Execute(() =>
            {
                journalBackupPath = SubjectManager.Delete(subject.Id);
                return true;
            }, "Subjekt se nepodařilo smazat.");

            // The deleted id no longer exists, so the active subject is selected. Refresh falls
            // back to the first entry if that id is not found either.
            Refresh(SubjectManager.ActiveSubjectId);

            // The info dialog appears only when Delete did not throw and returned a backup path.
            if (deleted && journalBackupPath != null)
            {
                m_appContext.DialogService.ShowInfo("Subjekt „" + subject.Name + "“ byl smazán. Kopie seznamu tržeb byla uložena do souboru " + journalBackupPath + ".", CAPTION);
            }
        }

        private void ActivateSelected()
        {
            SubjectItemViewModel subject = SelectedSubject;
            if (!CanActivateSelected)
            {
                return;
            }

            Activate(subject.Id);
        }

        /// <summary>
        /// Returns false if the manager threw. Refresh(subjectId) runs either way, so the target
        /// row is selected even after a failed switch.
        /// </summary>
        private bool Activate(string subjectId)
        {
            bool activated = Execute(() =>
            {
                SubjectManager.Activate(subjectId);
                return true;
            }, "Subjekt se nepodařilo aktivovat.");

            Refresh(subjectId);
            return activated;
        }

        /// <summary>Ptá se, zda hned aktivovat a otevřít nastavení.</summary>
        private void OfferPreferences(SubjectInfo subject)
        {
            // Worked out before the branch so that both the info message and the confirmation
            // include the note about an occupied archive folder.
            string occupationNote = GetOccupiedArchiveNote(subject);

            // When switching is not allowed, the user only gets an info message and the subject
            // stays inactive.
            if (!CanActivate)
            {
                m_appContext.DialogService.ShowInfo("Subjekt „" + subject.Name + "“ byl vytvořen." + occupationNote
                    + "\n\nNastavení subjektu upravíte po aktivaci – aktivovat jiný subjekt lze, až rozpracovaná účtenka nebude obsahovat žádné položky.", CAPTION);
                return;
            }

            string suffix = m_canOpenPreferences ? "\n\nChcete ho aktivovat a otevřít jeho Nastavení?" : "\n\nChcete ho aktivovat? Jeho nastavení se pak zobrazí v okně Nastavení.";
            if (!m_appContext.DialogService.Confirm("Subjekt „" + subject.Name + "“ byl vytvořen." + occupationNote + suffix, CAPTION))
            {
                return;
            }

            // Preferences open only after a successful activation, and only when allowed. The list
            // is refreshed again once ShowPreferences returns.
            if (Activate(subject.Id) && m_canOpenPreferences)
            {
                m_appContext.WindowService.ShowPreferences(true);
                Refresh(subject.Id);
            }
        }

        private string GetOccupiedArchiveNote(SubjectInfo subject)
        {
            // A null OccupiedArchiveDirectory gives an empty note. Otherwise the new subject's
            // configured SaveReceiptPath is read to tell the user where receipts will be saved
            // instead.
            if (subject.OccupiedArchiveDirectory == null)
            {
                return string.Empty;
            }

            string archive = SubjectManager.GetContext(subject.Id).PreferencesStore.Current.SaveReceiptPath;
            return "\n\nSložka archivu účtenek " + subject.OccupiedArchiveDirectory + " už existuje (např. archiv dříve smazaného subjektu se stejným názvem), "
                + "proto se účtenky budou ukládat do složky " + archive + ". Umístění archivu můžete změnit v Nastavení na záložce Účtenka.";
        }

        /// <summary>Ptá se na název (prázdný ani existující neumožní) a vrací null při zrušení.</summary>
        private string PromptName(string message, string caption, string initialText, string exceptId = null)
        {
            // Repeats until the user enters a valid name or cancels. An empty or whitespace-only
            // entry re-prompts with the previous initial text. A conflict re-prompts pre-filled
            // with the trimmed text, so "  Shop  " comes back as "Shop" if a subject named Shop
            // already exists.
            while (true)
            {
                string text = m_appContext.DialogService.PromptText(message, caption, initialText);
                if (text == null)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    m_appContext.DialogService.ShowWarning("Název subjektu musí být vyplněný.", caption);
                    continue;
                }

                text = text.Trim();

                SubjectInfo conflict = SubjectManager.FindNameConflict(text, exceptId);
                if (conflict == null)
                {
                    return text;
                }

                m_appContext.DialogService.ShowWarning(Model.SubjectManager.GetNameConflictMessage(text, conflict) + " Zadejte jiný název.", caption);
                initialText = text;
            }
        }

        /// <summary>
        /// Catches every exception, shows errorMessage followed by the exception message, and
        /// returns default(T): null for reference types and false for bool. That is why callers
        /// wrap void calls in lambdas that return true, so success can be told apart from failure.
        /// </summary>
        private T Execute<T>(Func<T> action, string errorMessage)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                m_appContext.DialogService.ShowError(errorMessage + " " + e.Message, CAPTION);
                return default(T);
            }
        }

        private void Refresh(string selectedId)
        {
            // Every row's IsActive is compared with the manager's current ActiveSubjectId, so any
            // switch is reflected after a refresh.
            Subjects = SubjectManager.Subjects
                .Select(s => new SubjectItemViewModel(s.Id, s.Name, s.Id == SubjectManager.ActiveSubjectId))
                .ToList();

            // Falls back to the first subject if selectedId is missing, and to null if the list is
            // empty.
            SelectedSubject = Subjects.FirstOrDefault(s => s.Id == selectedId) ?? Subjects.FirstOrDefault();

            // Raised unconditionally because the new list changes Subjects.Count and IsActive,
            // even when the SelectedSubject setter saw no change.
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanActivateSelected));
        }
    }
}
