/*
 * View model for a window that lists subjects and lets the user create, duplicate, rename, delete
 * and activate them through ISubjectManager. Each command prompts through the dialog service and
 * runs the manager call inside Execute, which turns exceptions into an error dialog and a default
 * result. It then calls Refresh, which rebuilds the list and restores the selection by id.
 * CanDelete and CanActivateSelected depend on the selection, so they are raised again whenever it
 * changes. Activating another subject happens only when canActivate was true at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
	public sealed class SubjectsWindowViewModel : ViewModelBase
	{
		private const string CAPTION = "Subjekty";

		private readonly IAppContext m_appContext;
		/// <summary>
		/// Decides whether OfferPreferences offers to open the Preferences window after activation
		/// or only tells the user where the settings appear.
		/// </summary>
		private readonly bool m_canOpenPreferences;
		private IReadOnlyList<SubjectItemViewModel> m_subjects;
		private SubjectItemViewModel m_selectedSubject;

		public SubjectsWindowViewModel(IAppContext appContext, bool canActivate, bool canOpenPreferences = true)
		{
			if (appContext == null)
				throw new ArgumentNullException("appContext");

			m_appContext = appContext;
			this.CanActivate = canActivate;
			m_canOpenPreferences = canOpenPreferences;

			this.NewCommand = new RelayCommand(CreateSubject);
			this.DuplicateCommand = new RelayCommand(DuplicateSubject, () => this.SelectedSubject != null);
			this.RenameCommand = new RelayCommand(RenameSubject, () => this.SelectedSubject != null);
			this.DeleteCommand = new RelayCommand(DeleteSubject, () => this.CanDelete);
			this.ActivateCommand = new RelayCommand(ActivateSelected, () => this.CanActivateSelected);

			// The initial selection is the active subject; Refresh falls back to the first subject
			// when no id matches.
			this.Refresh(this.SubjectManager.ActiveSubjectId);
		}

		public IReadOnlyList<SubjectItemViewModel> Subjects
		{
			get { return m_subjects; }
			private set { this.SetField(ref m_subjects, value); }
		}

		public SubjectItemViewModel SelectedSubject
		{
			get { return m_selectedSubject; }
			set
			{
				// SetField returns true only on a real change, so the dependent flags are raised
				// only then.
				if (this.SetField(ref m_selectedSubject, value))
				{
					this.OnPropertyChanged(nameof(this.CanDelete));
					this.OnPropertyChanged(nameof(this.CanActivateSelected));
				}
			}
		}

		public bool CanActivate { get; }

		public string ActivateHint
		{
			get
			{
				return this.CanActivate
					? null
					: "Jiný subjekt lze aktivovat jen tehdy, když rozpracovaná účtenka neobsahuje žádné položky.";
			}
		}

		public bool IsActivateHintVisible
		{
			get { return !this.CanActivate; }
		}

		public bool CanDelete
		{
			// Needs a selected, inactive subject and at least two subjects, so the active subject
			// and a sole remaining subject cannot be deleted here.
			get { return this.SelectedSubject != null && !this.SelectedSubject.IsActive && this.Subjects.Count > 1; }
		}

		public bool CanActivateSelected
		{
			get { return this.CanActivate && this.SelectedSubject != null && !this.SelectedSubject.IsActive; }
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

		public void SaveWindowPlacement(int left, int top, int width, int height)
		{
			// Writes the placement into the current app settings and saves them straight away.
			m_appContext.AppSettingsStore.Current.SubjectsWindow = new WindowPlacement(left, top, width, height, false);
			m_appContext.AppSettingsStore.Save();
		}

		private void CreateSubject()
		{
			string name = this.PromptName("Zadejte název nového subjektu:", "Nový subjekt",
				string.Empty);

			if (name == null)
				return; // zrušeno

			// Execute yields null when Create throws, so the refresh and the preferences offer run
			// only on success.
			var subject = this.Execute<SubjectInfo>(() => this.SubjectManager.Create(name), "Subjekt se nepodařilo vytvořit.");

			if (subject != null)
			{
				this.Refresh(subject.Id);
				this.OfferPreferences(subject);
			}
		}

		private void DuplicateSubject()
		{
			SubjectItemViewModel source = this.SelectedSubject;

			if (source == null)
				return;

			// The prefilled name appends a suffix to the source name; a source named "Shop" is
			// offered as "Shop (kopie)".
			string name = this.PromptName(
				"Zadejte název kopie subjektu „" + source.Name + "“ (kopie nepřebírá DIČ, číslování začne od 1 " +
				"a účtenky se budou archivovat do vlastní složky):",
				"Duplikovat subjekt",
				source.Name + " (kopie)");

			if (name == null)
				return; // zrušeno

			var subject = this.Execute<SubjectInfo>(() => this.SubjectManager.Duplicate(source.Id, name), "Subjekt se nepodařilo duplikovat.");

			if (subject != null)
			{
				this.Refresh(subject.Id);
				this.OfferPreferences(subject);
			}
		}

		private void RenameSubject()
		{
			SubjectItemViewModel subject = this.SelectedSubject;

			if (subject == null)
				return;

			string name = this.PromptName(
				"Zadejte nový název subjektu:",
				"Přejmenovat subjekt",
				subject.Name,
				subject.Id);

			if (name == null)
				return; // zrušeno

			// The archive move is offered only when GetArchiveRename returns a rename whose old
			// directory exists. Because && short-circuits, Confirm is not shown otherwise, and
			// moveArchive stays false.
			ArchiveRename archiveRename = this.SubjectManager.GetArchiveRename(subject.Id, name);

			bool moveArchive = archiveRename != null
				&& archiveRename.OldDirectoryExists
				&& m_appContext.DialogService.Confirm(
					"Přejmenovat i složku archivu účtenek, aby odpovídala novému názvu subjektu?" +
					"\n\nZ: " + archiveRename.OldDirectory +
					"\nNa: " + archiveRename.NewDirectory +
					"\n\nÚčtenky se přesunou do nové složky. Při volbě Storno zůstane archiv ve stávající složce.",
					"Přejmenovat subjekt");

			// The result is ignored, so the list is refreshed after a failure too, keeping the
			// selection on the same id.
			this.Execute<bool>(
				() =>
				{
					this.SubjectManager.Rename(subject.Id, name, moveArchive);
					return true;
				},
				"Subjekt se nepodařilo přejmenovat.");

			this.Refresh(subject.Id);
		}

		private void DeleteSubject()
		{
			SubjectItemViewModel subject = this.SelectedSubject;

			// Re-checks CanDelete here, so a call with no selection or with the active subject
			// returns before subject is used.
			if (!this.CanDelete)
				return;

			// The context is read before deletion so the confirmation can name the subject
			// directory and the archive path from its preferences. The message wording differs by
			// whether that path is blank.
			SubjectContext context = this.SubjectManager.GetContext(subject.Id);
			string archiveDirectory = context.PreferencesStore.Current.SaveReceiptPath;

			string message =
				"Opravdu chcete smazat subjekt „" + subject.Name + "“?" +
				"\n\nSmaže se jeho nastavení (včetně číslování účtenek), seznam tržeb " +
				"(databáze vystavených účtenek) a soubory ve složce " + context.Directory + "." +
				(string.IsNullOrWhiteSpace(archiveDirectory)
					? "\n\nArchiv vystavených účtenek se nemaže, kopie seznamu tržeb se před smazáním uloží " +
						"do výchozí složky archivu subjektu."
					: "\n\nArchiv vystavených účtenek ve složce " + archiveDirectory + " zůstane zachován, " +
						"kopie seznamu tržeb se před smazáním uloží do této složky.");

			if (!m_appContext.DialogService.Confirm(message, "Smazání subjektu"))
				return;

			// Assigned inside the lambda; it stays null if Delete throws.
			string journalBackupPath = null;

			bool deleted = this.Execute<bool>(
				() =>
				{
					journalBackupPath = this.SubjectManager.Delete(subject.Id);
					return true;
				},
				"Subjekt se nepodařilo smazat.");

			// The selection moves to the active subject, since the deleted id is no longer in the
			// list.
			this.Refresh(this.SubjectManager.ActiveSubjectId);

			// The info message appears only when Delete succeeded and returned a backup path.
			if (deleted && journalBackupPath != null)
			{
				m_appContext.DialogService.ShowInfo(
					"Subjekt „" + subject.Name + "“ byl smazán. " +
					"Kopie seznamu tržeb byla uložena do souboru " + journalBackupPath + ".",
					CAPTION);
			}
		}

		private void ActivateSelected()
		{
			SubjectItemViewModel subject = this.SelectedSubject;

			if (!this.CanActivateSelected)
				return;

			this.Activate(subject.Id);
		}

		/// <summary>
		/// Returns false if activation threw. The list is refreshed either way so every item's
		/// IsActive flag follows the manager again.
		/// </summary>
		private bool Activate(string subjectId)
		{
			bool activated = this.Execute<bool>(
				() =>
				{
					this.SubjectManager.Activate(subjectId);
					return true;
				},
				"Subjekt se nepodařilo aktivovat.");

			this.Refresh(subjectId);
			return activated;
		}

		private void OfferPreferences(SubjectInfo subject)
		{
			string nameNote = this.GetOccupiedArchiveNote(subject);

			// Without activation rights, only an info message is shown and the new subject is not
			// activated.
			if (!this.CanActivate)
			{
				m_appContext.DialogService.ShowInfo(
					"Subjekt „" + subject.Name + "“ byl vytvořen." + nameNote +
					"\n\nNastavení subjektu upravíte po aktivaci – aktivovat jiný subjekt lze, " +
					"až rozpracovaná účtenka nebude obsahovat žádné položky.",
					CAPTION);

				return;
			}

			string continuation = m_canOpenPreferences
				? "\n\nChcete ho aktivovat a otevřít jeho Nastavení?"
				: "\n\nChcete ho aktivovat? Jeho nastavení se pak zobrazí v okně Nastavení.";

			string message = "Subjekt „" + subject.Name + "“ byl vytvořen." + nameNote + continuation;

			if (!m_appContext.DialogService.Confirm(message, CAPTION))
				return;

			// Preferences open only after a successful activation, and the list is refreshed again
			// once ShowPreferences returns.
			if (this.Activate(subject.Id) && m_canOpenPreferences)
			{
				m_appContext.WindowService.ShowPreferences(true);
				this.Refresh(subject.Id);
			}
		}

		private string GetOccupiedArchiveNote(SubjectInfo subject)
		{
			// Returns an empty note when the manager reports no occupied archive directory.
			// Otherwise the note names both the occupied folder and the archive path set in the
			// new subject's preferences.
			if (subject.OccupiedArchiveDirectory == null)
				return string.Empty;

			string archiveDirectory = this.SubjectManager.GetContext(subject.Id).PreferencesStore.Current.SaveReceiptPath;

			return "\n\nSložka archivu účtenek " + subject.OccupiedArchiveDirectory + " už existuje " +
				"(např. archiv dříve smazaného subjektu se stejným názvem), proto se účtenky budou ukládat " +
				"do složky " + archiveDirectory + ". Umístění archivu můžete změnit v Nastavení na záložce Účtenka.";
		}

		// Vrací null, pokud bylo zadávání zrušeno.
		private string PromptName(string message, string caption, string initialText, string exceptId = null)
		{
			// Loops until the user cancels or enters a non-blank name that FindNameConflict does
			// not reject. After a conflict, the trimmed name becomes the initial text of the next
			// prompt. RenameSubject passes its own id as exceptId.
			for (;;)
			{
				string input = m_appContext.DialogService.PromptText(message, caption, initialText);

				if (input == null)
					return null; // zrušeno

				if (string.IsNullOrWhiteSpace(input))
				{
					m_appContext.DialogService.ShowWarning("Název subjektu musí být vyplněný.", caption);
					continue;
				}

				// The name is trimmed before the conflict check and the return, so an input of "
				// Shop " is checked and returned as "Shop".
				string name = input.Trim();
				SubjectInfo conflict = this.SubjectManager.FindNameConflict(name, exceptId);

				if (conflict == null)
					return name;

				m_appContext.DialogService.ShowWarning(
					Model.SubjectManager.GetNameConflictMessage(name, conflict) + " Zadejte jiný název.",
					caption);

				initialText = name;
			}
		}

		/// <summary>
		/// Any exception becomes an error dialog with its message appended after errorMessage, and
		/// default(T) is returned. That is null for SubjectInfo and false for bool, which callers
		/// read as the failure signal.
		/// </summary>
		private T Execute<T>(Func<T> action, string errorMessage)
		{
			try
			{
				return action();
			}
			catch (Exception exception)
			{
				m_appContext.DialogService.ShowError(errorMessage + " " + exception.Message, CAPTION);
				return default(T);
			}
		}

		private void Refresh(string selectedId)
		{
			// Item view models are rebuilt from the manager on each call, and IsActive compares
			// each id with ActiveSubjectId.
			this.Subjects = this.SubjectManager.Subjects
				.Select(s => new SubjectItemViewModel(s.Id, s.Name, s.Id == this.SubjectManager.ActiveSubjectId))
				.ToList();

			// A missing selectedId selects the first subject; an empty list leaves the selection
			// null.
			this.SelectedSubject = this.Subjects.FirstOrDefault(s => s.Id == selectedId) ?? this.Subjects.FirstOrDefault();
			// Raised explicitly because CanDelete also depends on the subject count, and SetField
			// skips notification when the new selection compares equal to the old one.
			this.OnPropertyChanged(nameof(this.CanDelete));
			this.OnPropertyChanged(nameof(this.CanActivateSelected));
		}
	}
}
