/*
 * Runs the preferences and subjects window view models over real settings, subject and archive
 * folders under a temporary root. A proxy IAppContext hands out the real subject manager, the
 * settings and an active-subject preferences store. Its dialog service logs each call as the
 * method name plus first argument and answers from per-method queues that Answer fills. Tests then
 * inspect the log, the view models and the files read back by a second SubjectManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;
using WelreNex.MikroKasa.ViewModels;
using Xunit;

namespace WelreNex.MikroKasa.Tests
{
    /// <summary>Nastavení subjektu a správa subjektů nad skutečnými soubory v dočasné složce.</summary>
    public sealed class PrefTests : IDisposable
    {
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "mk_pref_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Queued answers per dialog method name; an empty or missing queue answers null.
        /// </summary>
        private readonly Dictionary<string, Queue<object>> m_answers = new Dictionary<string, Queue<object>>();
        private readonly List<string> m_dialogs = new List<string>();
        private readonly AppSettingsPersistor m_settings;
        private readonly SubjectManager m_manager;
        private readonly IAppContext m_context;

        public PrefTests()
        {
            m_settings = new AppSettingsPersistor(Path.Combine(m_root, "mikroKASA.settings"));
            m_manager = new SubjectManager(Path.Combine(m_root, "Subjekty"), m_settings, archiveRootDirectory: Path.Combine(m_root, "Archiv"));
            // The startup subject is activated before the preferences store is built over the
            // manager.
            m_manager.ActivateStartupSubject();
            var preferencesStore = new ActiveSubjectPreferencesStore(m_manager);
            IDialogService dialogs = Fake<IDialogService>.Create((name, args) =>
            {
                m_dialogs.Add(name + ": " + args.FirstOrDefault());
                return m_answers.TryGetValue(name, out Queue<object> queue) && queue.Count > 0 ? queue.Dequeue() : null;
            });
            m_context = Fake<IAppContext>.Create((name, args) => name switch
            {
                "get_PreferencesStore" => preferencesStore,
                "get_AppSettingsStore" => m_settings,
                "get_SubjectManager" => m_manager,
                "get_DialogService" => dialogs,
                _ => null
            });
        }

        public void Dispose()
        {
            // An IOException during cleanup is ignored, so a locked file cannot fail the test.
            try { Directory.Delete(m_root, true); } catch (IOException) { }
        }

        private void Answer(string method, params object[] answers)
        {
            // Replaces any queue left for that method, so earlier unused answers are dropped.
            m_answers[method] = new Queue<object>(answers);
        }

        private PreferenceWindowViewModel OpenPreferences()
        {
            // Edits a copy of the current preferences; the store sees the changes only through
            // saving.
            return new PreferenceWindowViewModel(m_context.PreferencesStore.Current.Copy(), m_context);
        }

        [Fact]
        public void Preferences_SavedAndReadBackForSubject()
        {
            PreferenceWindowViewModel viewModel = OpenPreferences();
            bool? closed = null;
            viewModel.CloseRequested += result => closed = result;
            viewModel.TaxIdNumber = "CZ12345678";
            viewModel.ReceiptNumberNumber = 42;
            viewModel.Preferences.PrintMode = PrintMode.DoNotPrint;
            Assert.True(viewModel.HasUnsavedChanges);

            // With every value valid, Save closes the window with true and opens no dialog.
            viewModel.SaveCommand.Execute(null);

            Assert.True(closed);
            Assert.Empty(m_dialogs);
            Assert.False(viewModel.HasUnsavedChanges);
            // nový správce čte nastavení ze souboru subjektu
            var reread = new SubjectManager(Path.Combine(m_root, "Subjekty"), m_settings, archiveRootDirectory: Path.Combine(m_root, "Archiv"));
            Preferences stored = reread.GetContext(m_manager.ActiveSubjectId).PreferencesStore.Current;
            Assert.Equal("CZ12345678", stored.TaxIdNumber);
            // Number 42 with the default prefix gives uct/42/ followed by the current year.
            Assert.Equal("uct/42/" + DateTime.Now.Year, stored.DisplayReceiptNumber);
            Assert.Equal(PrintMode.DoNotPrint, stored.PrintMode);
        }

        [Fact]
        public void Save_EachBadValueIsReportedAndStorno_KeepsStoredPreferences()
        {
            var cases = new (Action<PreferenceWindowViewModel> Edit, string Property, string Message)[]
            {
                (vm => vm.TaxIdNumber = "12345678", "TaxIdNumber", "DIČ musí být"),
                (vm => { vm.Preferences.IsEetEnabled = true; vm.Eic = "CZ12"; }, "Eic", "EIC musí být"),
                (vm => { vm.Preferences.IsEetEnabled = true; vm.BusinessId = "012"; }, "BusinessId", "evidenční jednotky 1 až"),
                (vm => { vm.Preferences.IsEetEnabled = true; vm.CashRegisterId = "pokladna č. 1"; }, "CashRegisterId", "označení pokladny"),
                (vm => vm.ReceiptNumberPrefix = "účtenka/", "ReceiptNumberPrefix", "Pořadové číslo"),
                (vm => { vm.Preferences.IsQrCodePaymentEnabled = true; vm.QrCodeIban = "CZ65 0800 0000 1920 0014 5398"; }, "QrCodeIban", "IBAN není platný"),
                (vm => { vm.Preferences.IsQrCodePaymentEnabled = true; vm.QrCodeIban = "CZ6508000000192000145399"; vm.QrCodeSwift = "gibacz"; }, "QrCodeSwift", "SWIFT"),
                (vm => { vm.Preferences.IsQrCodePaymentEnabled = true; vm.QrCodeIban = "CZ6508000000192000145399"; vm.QrCodeSpecificSymbol = "12a"; }, "QrCodeSpecificSymbol", "Specifický symbol"),
            };
            foreach (var c in cases)
            {
                m_dialogs.Clear();
                PreferenceWindowViewModel viewModel = OpenPreferences();
                c.Edit(viewModel);
                // The indexer returns the validation message for the named property.
                Assert.Contains(c.Message, viewModel[c.Property]);

                // Answering Confirm with false cancels the save, so the edits stay unsaved.
                Answer("Confirm", false);
                viewModel.SaveCommand.Execute(null);

                Assert.Contains(m_dialogs, d => d.StartsWith("Confirm: ") && d.Contains(c.Message));
                Assert.True(viewModel.HasUnsavedChanges, c.Property);
            }

            // Ok uloží i s nálezem; bez způsobu platby se neuloží vůbec
            PreferenceWindowViewModel accepted = OpenPreferences();
            accepted.TaxIdNumber = "12345678";
            // Confirm answered true saves even with the invalid tax id.
            Answer("Confirm", true);
            accepted.SaveCommand.Execute(null);
            Assert.Equal("12345678", m_context.PreferencesStore.Current.TaxIdNumber);

            PreferenceWindowViewModel noPayment = OpenPreferences();
            // With cash and no-payment switched off, HasPaymentMethodsError is set, and Save shows
            // only an error without asking.
            noPayment.Preferences.IsCashPaymentEnabled = false;
            noPayment.Preferences.IsNoPaymentEnabled = false;
            Assert.True(noPayment.HasPaymentMethodsError);
            m_dialogs.Clear();
            noPayment.SaveCommand.Execute(null);
            Assert.StartsWith("ShowError: Zapněte alespoň jeden způsob platby", Assert.Single(m_dialogs));
            Assert.True(m_context.PreferencesStore.Current.IsCashPaymentEnabled);
        }

        [Fact]
        public void Subjects_CreateRenameDuplicateDeleteActivate()
        {
            var viewModel = new SubjectsWindowViewModel(m_context, canActivate: true, canOpenPreferences: false);
            string firstId = m_manager.ActiveSubjectId;

            Answer("PromptText", "Druhý");
            // The name comes from PromptText; Confirm answered false leaves the first subject
            // active.
            Answer("Confirm", false); // neaktivovat hned
            viewModel.NewCommand.Execute(null);
            Assert.Equal(2, viewModel.Subjects.Count);
            Assert.Equal("Druhý", viewModel.SelectedSubject.Name);
            string secondId = viewModel.SelectedSubject.Id;

            // přejmenování přesune i existující složku archivu
            Preferences second = m_manager.GetContext(secondId).PreferencesStore.Current;
            string oldArchive = second.SaveReceiptPath;
            // The archive folder is created first so its move can be seen; the tax id set next
            // shows that a duplicate does not take it over.
            Directory.CreateDirectory(oldArchive);
            second.TaxIdNumber = "CZ12345678";
            Answer("PromptText", "Třetí");
            Answer("Confirm", true);
            viewModel.RenameCommand.Execute(null);
            Assert.Equal("Třetí", viewModel.SelectedSubject.Name);
            Assert.False(Directory.Exists(oldArchive));
            Assert.True(Directory.Exists(second.SaveReceiptPath));
            Assert.Equal(AppPaths.GetSubjectArchiveFolderName("Třetí"), Path.GetFileName(second.SaveReceiptPath));

            // kopie nepřebírá DIČ; název shodný s existujícím se odmítne
            Answer("PromptText", "třetí", "Kopie");
            Answer("Confirm", false);
            viewModel.DuplicateCommand.Execute(null);
            Assert.Contains(m_dialogs, d => d.StartsWith("ShowWarning: Subjekt s názvem „Třetí“ už existuje."));
            Assert.Equal("Kopie", viewModel.SelectedSubject.Name);
            Assert.Null(m_manager.GetContext(viewModel.SelectedSubject.Id).PreferencesStore.Current.TaxIdNumber);

            viewModel.ActivateCommand.Execute(null);
            Assert.Equal(viewModel.SelectedSubject.Id, m_manager.ActiveSubjectId);
            Assert.True(viewModel.SelectedSubject.IsActive);
            // The active subject cannot be deleted.
            Assert.False(viewModel.CanDelete);

            // The original subject, no longer active, is selected so that it can be deleted.
            viewModel.SelectedSubject = viewModel.Subjects.Single(s => s.Id == firstId);
            Answer("Confirm", true);
            viewModel.DeleteCommand.Execute(null);
            Assert.Equal(new[] { "Kopie", "Třetí" }, viewModel.Subjects.Select(s => s.Name));
        }
    }
}
