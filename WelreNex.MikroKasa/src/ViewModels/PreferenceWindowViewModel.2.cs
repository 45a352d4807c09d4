/*
 * A view model that binds the preferences window to one Preferences instance, edited in place, and
 * validates and saves it. The constructor subscribes to Preferences.PropertyChanged and re-raises
 * the names the view binds to, so field errors from the IDataErrorInfo indexer refresh whenever
 * their inputs change. Save runs validation, then an optional prompt about unsent prireTra
 * deliveries, then writes to the PreferencesStore. The prireTra key is kept twice: as typed in the
 * form, and in protected form in Preferences. Side tasks are EET certificate selection, connection
 * tests, the DIČ/EIC sync prompt and handing off to subject management.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Each wrapper property has the same name as the Preferences property it forwards to. The
    /// PropertyChanged relay and the indexer depend on this, because both switch on
    /// nameof(Preferences.X) and the view binds to the wrapper names.
    /// </summary>
    public sealed class PreferenceWindowViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Base text of the window title; WindowTitle adds the subject name to it when one is set.
        /// </summary>
        private const string WINDOW_CAPTION = "Nastavení mikroKASA";

        private readonly IAppContext m_appContext;
        private readonly EetCertificateResolver m_certificateResolver;
        private readonly IEetConnectionTester m_connectionTester;

        /// <summary>
        /// Not used here except to pass it unchanged to WindowService.ShowSubjects.
        /// </summary>
        private readonly bool m_canSwitchSubject;
        /// <summary>
        /// Baselines for OfferIdentifierSync. They hold DIČ and EIC as they were after the last
        /// completed edit of either field, starting from the opened preferences, so a sync is
        /// offered only when a field actually changed.
        /// </summary>
        private string m_lastTaxIdNumber;
        private string m_lastEic;
        /// <summary>
        /// Set for the duration of an EET test; it guards TestEetConnectionAsync against re-entry
        /// and is the CanExecute condition of TestEetConnectionCommand.
        /// </summary>
        private bool m_isTestingEetConnection;

        private readonly IPrireTraConnectionTester m_prireTraConnectionTester;
        private bool m_isTestingPrireTraConnection;

        /// <summary>Klíč zadaný na formuláři.</summary>
        private string m_prireTraApiKey;

        /// Oříznutý klíč, který se naposledy promítl do nastavení.
        private string m_appliedPrireTraApiKey;
        /// Zašifrovaná podoba klíče z okamžiku otevření nastavení.
        private readonly string m_originalProtectedPrireTraApiKey;
        /// <summary>
        /// Plain-text key from opening, or null when the stored value could not be unprotected.
        /// Both the setter of PrireTraApiKey and ConfirmPrireTraApiKeyChange compare against it.
        /// </summary>
        private readonly string m_originalPrireTraApiKey;

        /// <summary>
        /// Poznámka u účtenek vyřazených z odesílání při změně klíče prireTra.
        /// </summary>
        public const string API_KEY_CHANGE_DISMISS_NOTE = "Změna přístupového klíče prireTra";

        /// <summary>
        /// Only preferences and appContext are required; a null for either throws
        /// ArgumentNullException. Any resolver or tester left null is replaced by its default
        /// implementation, so callers can inject their own.
        /// </summary>
        public PreferenceWindowViewModel(Preferences preferences, IAppContext appContext, EetCertificateResolver certificateResolver = null, IEetConnectionTester connectionTester = null, bool canSwitchSubject = false, IPrireTraConnectionTester prireTraConnectionTester = null)
        {
            this.Preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            m_appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));

            SelectReceiptPathCommand = new RelayCommand(SelectReceiptPath);
            SelectDbItemsPathCommand = new RelayCommand(SelectDbItemsPath);
            SelectPrintFontCommand = new RelayCommand(SelectPrintFont);
            SaveCommand = new RelayCommand(Save);
            m_canSwitchSubject = canSwitchSubject;
            ManageSubjectsCommand = new RelayCommand(ManageSubjects);
            m_certificateResolver = certificateResolver ?? new EetCertificateResolver();
            m_connectionTester = connectionTester ?? new EetConnectionTester();
            SelectEetCertificateCommand = new RelayCommand(SelectEetCertificate);
            // Show and Remove are enabled only while a thumbprint is set. Removing sets the
            // thumbprint to null, and the relay below then refreshes the certificate properties.
            ShowEetCertificateCommand = new RelayCommand(ShowEetCertificate, () => HasEetCertificate);
            RemoveEetCertificateCommand = new RelayCommand(() => Preferences.EetCertificateThumbprint = null, () => HasEetCertificate);
            // The command discards the returned Task. IsTestingEetConnection is the CanExecute
            // condition, so the command reports itself unavailable while a test runs.
            TestEetConnectionCommand = new RelayCommand(() => TestEetConnectionAsync(), () => !IsTestingEetConnection);
            m_prireTraConnectionTester = prireTraConnectionTester ?? new PrireTraConnectionTester();
            TestPrireTraConnectionCommand = new RelayCommand(() => TestPrireTraConnectionAsync(), () => !IsTestingPrireTraConnection);

            // Captured before anything can write Preferences.PrireTraApiKey. A null stored key
            // becomes "", which matches how the setter stores an empty key.
            m_originalProtectedPrireTraApiKey = Preferences.PrireTraApiKey ?? "";
            m_originalPrireTraApiKey = SecretProtector.TryUnprotect(Preferences.PrireTraApiKey, out var original) ? original : null;
            // The form starts with the decrypted key, or an empty box when there is none or it
            // cannot be read. Example: stored key decrypts to " K1 "; the form shows " K1 " and
            // the applied value is "K1".
            m_prireTraApiKey = m_originalPrireTraApiKey ?? "";
            m_appliedPrireTraApiKey = m_prireTraApiKey.Trim();

            // Baselines are taken once here and afterwards updated only by the two Complete…Edit
            // methods.
            m_lastTaxIdNumber = Preferences.TaxIdNumber;
            m_lastEic = Preferences.Eic;

            // Relays Preferences changes to the names the view binds. Raising a wrapper name makes
            // the binding re-read both the value and its indexer error, so every field whose
            // validation depends on a changed flag is raised too.
            Preferences.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    // Both font name and size feed the one display string.
                    case nameof(Preferences.PrintFontName):
                    case nameof(Preferences.PrintFontSize):
                        OnPropertyChanged(nameof(PrintFontDisplayName));
                        break;
                    case nameof(Preferences.PrintMode):
                        OnPropertyChanged(nameof(IsPrintEnabled));
                        break;
                    // The title embeds the subject name, so it is raised as well.
                    case nameof(Preferences.SubjectName):
                        OnPropertyChanged(e.PropertyName);
                        OnPropertyChanged(nameof(WindowTitle));
                        break;
                    // These wrappers share the Preferences name, so the same name is re-raised as
                    // is.
                    case nameof(Preferences.TaxIdNumber):
                    case nameof(Preferences.QrCodeSwift):
                    case nameof(Preferences.BusinessId):
                    case nameof(Preferences.QrCodeIban):
                    case nameof(Preferences.CashRegisterId):
                    case nameof(Preferences.EetOverdueDays):
                    case nameof(Preferences.ReceiptNumberPrefix):
                    case nameof(Preferences.ReceiptNumberNumber):
                    case nameof(Preferences.ReceiptNumberPostfix):
                    case nameof(Preferences.QrCodeSpecificSymbol):
                    case nameof(Preferences.PrireTraOverdueDays):
                        OnPropertyChanged(e.PropertyName);
                        break;
                    // QR validation of SWIFT, IBAN and specific symbol depends on this flag, so
                    // their errors must be re-evaluated. QR payment is also one of the payment
                    // methods.
                    case nameof(Preferences.IsQrCodePaymentEnabled):
                        OnPropertyChanged(nameof(QrCodeSwift));
                        OnPropertyChanged(nameof(QrCodeIban));
                        OnPropertyChanged(nameof(QrCodeSpecificSymbol));
                        OnPaymentMethodsChanged();
                        break;
                    case nameof(Preferences.IsCashPaymentEnabled):
                    case nameof(Preferences.IsCardPaymentEnabled):
                    case nameof(Preferences.IsNoPaymentEnabled):
                        OnPaymentMethodsChanged();
                        break;
                    // DelegatingEicWarning compares the delegating EIC with Eic, so an EIC change
                    // can change that field's error too.
                    case nameof(Preferences.Eic):
                        OnPropertyChanged(nameof(Eic));
                        OnPropertyChanged(nameof(EetDelegatingEic));
                        break;
                    case nameof(Preferences.EetDelegatingEic):
                        OnPropertyChanged(nameof(EetDelegatingEic));
                        break;
                    // All three certificate properties derive from the thumbprint.
                    case nameof(Preferences.EetCertificateThumbprint):
                        OnPropertyChanged(nameof(HasEetCertificate));
                        OnPropertyChanged(nameof(EetCertificateDescription));
                        OnPropertyChanged(nameof(HasEetCertificateProblem));
                        break;
                    // PrireTraApiKeyError depends on both the key and the enable flag.
                    case nameof(Preferences.PrireTraApiKey):
                    case nameof(Preferences.IsPrireTraEnabled):
                        OnPrireTraApiKeyChanged();
                        break;
                    // The validators for BusinessId and CashRegisterId also take IsEetEnabled,
                    // which is why they are refreshed here along with EIC.
                    case nameof(Preferences.IsEetEnabled):
                        // EIC je povinné jen pro režim EET – u ostatních publik odpadne i červený okraj
                        OnPropertyChanged(nameof(Eic));
                        OnPropertyChanged(nameof(BusinessId));
                        OnPropertyChanged(nameof(CashRegisterId));
                        break;
                }
            };
        }

        public Preferences Preferences { get; }

        /// <summary>
        /// Rounds the size for display. Example: Arial at 9.6 gives "Arial (velikost 10)".
        /// Math.Round's default midpoint rule rounds 10.5 to 10.
        /// </summary>
        public string PrintFontDisplayName => Preferences.PrintFontName + " (velikost " + Math.Round(Preferences.PrintFontSize) + ")";

        public bool IsPrintEnabled => Preferences.PrintMode != PrintMode.None;

        public string WindowTitle
        {
            get
            {
                // Whitespace-only names count as empty. Example: "  Shop " gives "Nastavení
                // mikroKASA – Shop".
                return !string.IsNullOrWhiteSpace(Preferences.SubjectName) ?
                    $"{WINDOW_CAPTION} – {Preferences.SubjectName.Trim()}" :
                    WINDOW_CAPTION;
            }
        }

        /// <summary>
        /// Read-only here; changes arrive through the SubjectName case of the relay.
        /// </summary>
        public string SubjectName => Preferences.SubjectName;

        /// <summary>
        /// Setters write straight into Preferences. Change notification comes back only through the
        /// constructor's relay, not from these setters.
        /// </summary>
        public string TaxIdNumber
        {
            get => Preferences.TaxIdNumber;
            set => Preferences.TaxIdNumber = value;
        }

        public string BusinessId
        {
            get => Preferences.BusinessId;
            set => Preferences.BusinessId = value;
        }

        public string CashRegisterId
        {
            get => Preferences.CashRegisterId;
            set => Preferences.CashRegisterId = value;
        }

        public string ReceiptNumberPrefix
        {
            get => Preferences.ReceiptNumberPrefix;
            set => Preferences.ReceiptNumberPrefix = value;
        }

        /// <summary>
        /// Counter part of the receipt number; validated together with prefix and postfix through
        /// DisplayReceiptNumber.
        /// </summary>
        public int ReceiptNumberNumber
        {
            get => Preferences.ReceiptNumberNumber;
            set => Preferences.ReceiptNumberNumber = value;
        }

        public string ReceiptNumberPostfix
        {
            get => Preferences.ReceiptNumberPostfix;
            set => Preferences.ReceiptNumberPostfix = value;
        }

        public string QrCodeSwift
        {
            get => Preferences.QrCodeSwift;
            set => Preferences.QrCodeSwift = value;
        }

        public string QrCodeIban
        {
            get => Preferences.QrCodeIban;
            set => Preferences.QrCodeIban = value;
        }

        public string QrCodeSpecificSymbol
        {
            get => Preferences.QrCodeSpecificSymbol;
            set => Preferences.QrCodeSpecificSymbol = value;
        }

        public string Eic
        {
            get => Preferences.Eic;
            set => Preferences.Eic = value;
        }

        public string EetDelegatingEic
        {
            get => Preferences.EetDelegatingEic;
            set => Preferences.EetDelegatingEic = value;
        }

        public int EetOverdueDays
        {
            get => Preferences.EetOverdueDays;
            set => Preferences.EetOverdueDays = value;
        }
        public int PrireTraOverdueDays
        {
            get => Preferences.PrireTraOverdueDays;
            set => Preferences.PrireTraOverdueDays = value;
        }

        /// <summary>
        /// Recomputed on every read from the enabled methods; OnPaymentMethodsChanged raises it
        /// whenever an enable flag changes.
        /// </summary>
        public IReadOnlyList<PaymentMethodInfo> DefaultPaymentMethodOptions => PaymentMethodInfo.GetEnabled(Preferences);

        /// <summary>
        /// Non-null means the combination of enabled methods is invalid; ValidatePreferences treats
        /// the same error as blocking.
        /// </summary>
        public string PaymentMethodsError => PreferenceValidator.PaymentMethods(Preferences);

        public bool HasPaymentMethodsError => PaymentMethodsError != null;

        /// <summary>
        /// Writes back whatever default GetDefault yields, if any, before raising the option list.
        /// This keeps the bound default selection and the list consistent with the current flags.
        /// </summary>
        private void OnPaymentMethodsChanged()
        {
            var currentDefault = PaymentMethodInfo.GetDefault(Preferences);
            if (currentDefault.HasValue)
            {
                Preferences.DefaultPaymentMethod = currentDefault.Value;
            }

            OnPropertyChanged(nameof(DefaultPaymentMethodOptions));
            OnPropertyChanged(nameof(PaymentMethodsError));
            OnPropertyChanged(nameof(HasPaymentMethodsError));
        }

        /// https://docs.microsoft.com/en-us/dotnet/api/system.componentmodel.idataerrorinfo?view=netcore-3.1
        public string this[string columnName]
        {
            // Per-field errors for data binding. columnName is a bound property name; a null or
            // empty result means no error. Every value is recomputed from Preferences on each
            // call, with no cache.
            get
            {
                switch (columnName)
                {
                    case nameof(Preferences.TaxIdNumber):
                        return PreferenceValidator.TaxIdNumber(Preferences.TaxIdNumber);

                    case nameof(Preferences.BusinessId):
                        // The hard error takes precedence; the EET warning is shown only when
                        // there is no error. The same pairing is repeated in ValidatePreferences.
                        return PreferenceValidator.BusinessId(Preferences.BusinessId, Preferences.IsEetEnabled) ??
                            PreferenceValidator.EetBusinessIdWarning(Preferences.BusinessId, Preferences.IsEetEnabled);

                    case nameof(Preferences.CashRegisterId):
                        return PreferenceValidator.CashRegisterId(Preferences.CashRegisterId, Preferences.IsEetEnabled);

                    // The three parts are checked as the combined receipt number, so any of them
                    // reports the same message.
                    case nameof(Preferences.ReceiptNumberPrefix):
                    case nameof(Preferences.ReceiptNumberNumber):
                    case nameof(Preferences.ReceiptNumberPostfix):
                        return PreferenceValidator.RevenueNumber(Preferences.DisplayReceiptNumber);

                    case nameof(Preferences.QrCodeSwift):
                        return PreferenceValidator.Swift(Preferences.QrCodeSwift, Preferences.IsQrCodePaymentEnabled);

                    case nameof(Preferences.QrCodeIban):
                        return PreferenceValidator.Iban(Preferences.QrCodeIban, Preferences.IsQrCodePaymentEnabled);

                    case nameof(Preferences.QrCodeSpecificSymbol):
                        return PreferenceValidator.SpecificSymbol(Preferences.QrCodeSpecificSymbol, Preferences.IsQrCodePaymentEnabled);

                    case nameof(Preferences.Eic):
                        return PreferenceValidator.Eic(Preferences.Eic, Preferences.IsEetEnabled);

                    case nameof(Preferences.EetDelegatingEic):
                        // Format error first, then a warning that compares against Eic; the relay
                        // raises this name when Eic changes.
                        return PreferenceValidator.DelegatingEic(Preferences.EetDelegatingEic) ??
                            PreferenceValidator.DelegatingEicWarning(Preferences.EetDelegatingEic, Preferences.Eic);
                    case nameof(Preferences.EetOverdueDays):
                        return PreferenceValidator.EetOverdueDays(Preferences.EetOverdueDays);
                    case nameof(Preferences.PrireTraOverdueDays):
                        return PreferenceValidator.PrireTraOverdueDays(Preferences.PrireTraOverdueDays);
                    // Fields without validation report the empty string, meaning no error.
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// No object-level error; all errors are per field.
        /// </summary>
        public string Error => string.Empty;

        public RelayCommand SelectReceiptPathCommand { get; }
        public RelayCommand SelectDbItemsPathCommand { get; }
        public RelayCommand SelectPrintFontCommand { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand ManageSubjectsCommand { get; }
        public RelayCommand SelectEetCertificateCommand { get; }
        public RelayCommand ShowEetCertificateCommand { get; }
        public RelayCommand RemoveEetCertificateCommand { get; }
        public RelayCommand TestEetConnectionCommand { get; }

        /// <summary>
        /// Whitespace-only thumbprints count as no certificate.
        /// </summary>
        public bool HasEetCertificate => !string.IsNullOrWhiteSpace(Preferences.EetCertificateThumbprint);

        /// <summary>
        /// Three outcomes: no thumbprint, a resolved certificate, or a thumbprint that cannot be
        /// resolved. It runs a fresh certificate check on every read.
        /// </summary>
        public string EetCertificateDescription
        {
            get
            {
                if (!HasEetCertificate)
                {
                    return "Certifikát není vybraný – použije se platný certifikát podle EIC.";
                }

                var state = CheckEetCertificate(out var certificate);
                var description = EetCertificateResolver.Describe(state, certificate);
                // When a certificate was found, shows its subject and its capitalized validity
                // text; any state other than Valid adds a prompt to choose another certificate.
                if (certificate != null)
                {
                    return "Vydán pro: " + EetCertificateResolver.GetSubjectName(certificate) + Environment.NewLine +
                        "Platnost: " + Capitalize(description) + (state == EetCertificateState.Valid ? "" : " – vyberte jiný certifikát.");
                }

                // No certificate object came back, so only the thumbprint and the state
                // description can be shown.
                return $"Certifikát s otiskem {Preferences.EetCertificateThumbprint} {description}";
            }
        }

        /// <summary>
        /// Runs a second check of its own rather than reusing the description's result; false when
        /// no thumbprint is set.
        /// </summary>
        public bool HasEetCertificateProblem => HasEetCertificate && CheckEetCertificate(out _) != EetCertificateState.Valid;

        public bool IsTestingEetConnection
        {
            get => m_isTestingEetConnection;
            // SetField presumably raises PropertyChanged only when the value actually changes.
            private set => SetField(ref m_isTestingEetConnection, value);
        }

        /// <summary>
        /// Po odchodu z políčka *DIČ* uživatele, pokud toto není prázdné a je různé od *EIC*, zeptá se, jestli mají být položky sjednoceny.
        /// </summary>
        public void CompleteTaxIdNumberEdit()
        {
            // Both baselines are refreshed after the offer, including when the other field was
            // just synced. Leaving the other field next then sees old == new and does not ask
            // again.
            var taxIdNumber = Preferences.TaxIdNumber;
            OfferIdentifierSync(m_lastTaxIdNumber, taxIdNumber, Preferences.Eic, "DIČ", "EIC",
                value => Preferences.Eic = value);
            m_lastTaxIdNumber = Preferences.TaxIdNumber;
            m_lastEic = Preferences.Eic;
        }

        /// <summary>
        /// Po odchodu z políčka *EIC* uživatele, pokud toto není prázdné a je různé od *DIČ*, zeptá se, jestli mají být položky sjednoceny.
        /// </summary>
        public void CompleteEicEdit()
        {
            // Mirror of CompleteTaxIdNumberEdit with the roles of DIČ and EIC swapped.
            var eic = Preferences.Eic;
            OfferIdentifierSync(m_lastEic, eic, Preferences.TaxIdNumber, "EIC", "DIČ",
                value => Preferences.TaxIdNumber = value);
            m_lastTaxIdNumber = Preferences.TaxIdNumber;
            m_lastEic = Preferences.Eic;
        }

        /// <summary>
        /// Example: DIČ changes from CZ1 to CZ2. If EIC is CZ1 or blank, the user is asked; if EIC
        /// is CZ9, nothing happens; if EIC is already CZ2, nothing happens either. Comparisons are
        /// ordinal and case-sensitive; old and new values are null-coalesced to "".
        /// </summary>
        private void OfferIdentifierSync(string oldValue, string newValue, string otherValue, string name, string otherName, Action<string> setOther)
        {
            // Synchronizace se nabízí jen tehdy, když uživatel nově vyplnil (nebo změnil) jednu z položek –
            // ne při pouhém přechodu focusu (Tab) z prázdné nebo nesouvisející položky.
            if (string.Equals(oldValue ?? "", newValue ?? "", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(newValue) ||
                string.Equals(otherValue, newValue, StringComparison.Ordinal))
            {
                return;
            }

            // The other field is overwritten only if it is blank or still holds the old value,
            // which means it followed this field. An unrelated value is kept without asking.
            if (!(string.IsNullOrWhiteSpace(otherValue) || string.Equals(otherValue, oldValue, StringComparison.Ordinal)))
            {
                return;
            }

            // The wording depends on whether the other field is blank or equal to the old value.
            var question = string.IsNullOrWhiteSpace(otherValue) ?
                $"{otherName} není vyplněné. Nastavit {otherName} stejně jako {name} ({newValue})?" :
                $"Změnili jste {name} z {oldValue} na {newValue}. Změnit stejně i {otherName}?";
            if (m_appContext.DialogService.Confirm(question, name + " a " + otherName))
            {
                // setOther writes to Preferences, so the relay refreshes the other field's binding
                // and error.
                setOther(newValue);
            }
        }

        private void SelectEetCertificate()
        {
            // The prompt includes the EIC when one is filled, to help pick the matching
            // certificate.
            var thumbprint = m_appContext.DialogService.SelectCertificate(
                "Certifikát pro EET",
                "Vyberte certifikát pro podpis účtenek EET" + (string.IsNullOrWhiteSpace(Preferences.Eic) ? "." : $" (EIC {Preferences.Eic})."));

            // Null means the dialog was cancelled; the current thumbprint stays.
            if (thumbprint != null)
            {
                Preferences.EetCertificateThumbprint = thumbprint;
            }
        }

        private void ShowEetCertificate()
        {
            // A false result is reported as the certificate missing from the Windows certificate
            // store.
            if (!m_appContext.DialogService.ShowCertificate(Preferences.EetCertificateThumbprint))
            {
                m_appContext.DialogService.ShowWarning("Certifikát s tímto otiskem není v úložišti certifikátů Windows.", "Certifikát pro EET");
            }
        }

        /// <summary>Ověří spojení s EET a uživateli ukáže výsledek.</summary>
        public async Task TestEetConnectionAsync()
        {
            // Returns at once if a test is already running, so a second click cannot start a
            // parallel test.
            if (IsTestingEetConnection)
            {
                return;
            }

            IsTestingEetConnection = true;
            EetConnectionTestResult result;
            try
            {
                // Passes a null directory when there is no active subject context.
                result = await m_connectionTester.TestAsync(Preferences, m_appContext.SubjectManager.ActiveContext?.Directory);
            }
            catch (Exception error)
            {
                // Any exception becomes a failed result, so the method always ends with a dialog
                // instead of a fault.
                result = new EetConnectionTestResult(false, "Spojení s EET nelze ověřit: " + error.Message);
            }
            finally
            {
                // The flag is cleared before the result dialog is shown, so the command is enabled
                // again while the dialog is open.
                IsTestingEetConnection = false;
            }

            // Failure shows an error; success with warnings shows a warning; otherwise an info
            // message.
            if (!result.IsSuccess)
            {
                m_appContext.DialogService.ShowError(result.Message, "Ověření spojení s EET");
            }
            else if (result.HasWarnings)
            {
                m_appContext.DialogService.ShowWarning(result.Message, "Ověření spojení s EET");
            }
            else
            {
                m_appContext.DialogService.ShowInfo(result.Message, "Ověření spojení s EET");
            }
        }

        public RelayCommand TestPrireTraConnectionCommand { get; }

        /// <summary>
        /// Přístupový klíč zadaný ve formuláři; do nastavení se ukládá zašifrovaný.
        /// </summary>
        public string PrireTraApiKey
        {
            // Returns the text exactly as typed, untrimmed; Preferences holds the trimmed,
            // protected form.
            get => m_prireTraApiKey;
            set
            {
                // Null is treated as "". An identical value raises nothing.
                var newValue = value ?? "";
                if (string.Equals(newValue, m_prireTraApiKey, StringComparison.Ordinal))
                {
                    return;
                }

                m_prireTraApiKey = newValue;
                OnPropertyChanged(nameof(PrireTraApiKey));

                // Only whitespace changes: " K1 " after "K1" raises the form property but leaves
                // Preferences unchanged.
                var appliedValue = newValue.Trim();
                if (string.Equals(appliedValue, m_appliedPrireTraApiKey, StringComparison.Ordinal))
                {
                    return;
                }
                // Records the trimmed value now reflected in Preferences, so later edits that trim
                // to it are skipped.
                m_appliedPrireTraApiKey = appliedValue;

                // An empty key is stored as "" and never encrypted. If the user returns to the key
                // that was there on opening, the stored encrypted form is reused rather than
                // encrypted again. That keeps Preferences equal to the saved copy for
                // HasUnsavedChanges and ConfirmPrireTraApiKeyChange.
                Preferences.PrireTraApiKey = appliedValue.Length == 0 ? "" :
                    string.Equals(appliedValue, m_originalPrireTraApiKey, StringComparison.Ordinal) ?
                    m_originalProtectedPrireTraApiKey : SecretProtector.Protect(appliedValue);
                // Called explicitly here as well; the relay calls it again for the same change.
                OnPrireTraApiKeyChanged();
            }
        }

        /// <summary>
        /// Looks at the stored form, so a key of only spaces counts as absent because it was stored
        /// as "".
        /// </summary>
        public bool HasPrireTraApiKey => !string.IsNullOrEmpty(Preferences.PrireTraApiKey);

        /// <summary>
        /// Validated on the stored, protected value together with the enable flag;
        /// ValidatePreferences uses the same call.
        /// </summary>
        public string PrireTraApiKeyError => PreferenceValidator.PrireTraApiKey(Preferences.PrireTraApiKey, Preferences.IsPrireTraEnabled);

        public bool HasPrireTraApiKeyError => PrireTraApiKeyError != null;

        public bool IsTestingPrireTraConnection
        {
            get => m_isTestingPrireTraConnection;
            private set => SetField(ref m_isTestingPrireTraConnection, value);
        }

        /// <summary>
        /// Refreshes the three properties derived from the stored key.
        /// </summary>
        private void OnPrireTraApiKeyChanged()
        {
            OnPropertyChanged(nameof(HasPrireTraApiKey));
            OnPropertyChanged(nameof(PrireTraApiKeyError));
            OnPropertyChanged(nameof(HasPrireTraApiKeyError));
        }

        /// <summary>
        /// Ověří spojení s prireTra klíčem z formuláře a uživateli ukáže výsledek.
        /// </summary>
        public async Task TestPrireTraConnectionAsync()
        {
            // The same re-entry guard as the EET test.
            if (IsTestingPrireTraConnection)
            {
                return;
            }

            // Tests the key decrypted from Preferences, which is the trimmed value, not the raw
            // form text. If it cannot be unprotected, an error is shown and no test runs.
            if (!SecretProtector.TryUnprotect(Preferences.PrireTraApiKey, out var apiKey))
            {
                m_appContext.DialogService.ShowError(PreferenceValidator.PrireTraApiKeyUnreadableError, "Ověření spojení s prireTra");
                return;
            }

            // Set only after the key check, so an unreadable key never toggles the busy state.
            IsTestingPrireTraConnection = true;
            PrireTraConnectionTestResult result;
            try
            {
                // Any exception becomes a failed result with the exception's message.
                result = await m_prireTraConnectionTester.TestAsync(apiKey);
            }
            catch (Exception error)
            {
                result = new PrireTraConnectionTestResult(false, "Spojení s prireTra nelze ověřit: " + error.Message);
            }
            finally
            {
                // Cleared before any dialog, as in the EET test.
                IsTestingPrireTraConnection = false;
            }

            // Unlike the EET test, there are only two outcomes here: success or error.
            if (result.IsSuccess)
            {
                m_appContext.DialogService.ShowInfo(result.Message, "Ověření spojení s prireTra");
            }
            else
            {
                m_appContext.DialogService.ShowError(result.Message, "Ověření spojení s prireTra");
            }
        }

        /// <summary>
        /// Při změně klíče prireTra se zeptá, co s neodeslanými účtenkami aktuálního subjektu:
        /// odeslat je s novým klíčem (Ano), vyřadit je z odesílání (Ne), nebo nastavení neuložit (Storno).
        /// </summary>
        /// <returns>False – uložení se zrušilo a formulář se má ponechat otevřený.</returns>
        private bool ConfirmPrireTraApiKeyChange()
        {
            // No question when there was no original key, when the new one is unreadable or empty,
            // or when it equals the original. Example: "K1" changed to "K2" continues below; "K1"
            // kept, or newly set from none, returns true.
            if (string.IsNullOrEmpty(m_originalPrireTraApiKey) ||
                !SecretProtector.TryUnprotect(Preferences.PrireTraApiKey, out var newApiKey) ||
                string.IsNullOrEmpty(newApiKey) ||
                string.Equals(newApiKey, m_originalPrireTraApiKey, StringComparison.Ordinal))
            {
                return true;
            }

            // Deliveries are matched on both subject id and target, so other subjects and other
            // targets are never affected.
            var subjectId = m_appContext.SubjectManager.ActiveSubjectId;
            var deliveryService = m_appContext.DeliveryService;
            // Only unsent prireTra deliveries of the active subject count. If there is no delivery
            // service, the list is empty and saving proceeds without a question.
            var keys = deliveryService?.GetUnsentDeliveries()
                .Where(delivery => delivery.Key.SubjectId == subjectId && delivery.Key.Target == DeliveryTarget.PrireTra)
                .Select(delivery => delivery.Key)
                .ToList() ?? new List<DeliveryKey>();
            // With nothing unsent, the key change needs no decision.
            if (keys.Count == 0)
            {
                return true;
            }

            // Yes leaves the deliveries queued to go out with the new key; No dismisses them;
            // Cancel aborts saving. The dismiss note doubles as the dialog caption.
            var answer = m_appContext.DialogService.AskYesNoCancel(
                $"Neodeslané účtenky do prireTra: {keys.Count}. Odeslat je do firmy s novým přístupovým klíčem?" + Environment.NewLine + Environment.NewLine +
                "Ano – odešlou se do firmy v DUELu, ke které patří nový klíč." + Environment.NewLine +
                "Ne – vyřadí se z odesílání s poznámkou „Změna přístupového klíče prireTra“ (vrátit je jde v okně Tržby)." + Environment.NewLine +
                "Storno – nastavení se neuloží.",
                API_KEY_CHANGE_DISMISS_NOTE);
            // Null means Cancel; TrySave then returns false and nothing is stored.
            if (!answer.HasValue)
            {
                return false;
            }

            if (answer == false)
            {
                // Dismissal is started, not awaited; the Task is kept in PendingDismissal and
                // saving goes on at once.
                PendingDismissal = DismissAfterApiKeyChangeAsync(deliveryService, keys);
            }

            // Yes also lands here, leaving the deliveries queued.
            return true;
        }

        /// <summary>
        /// Null unless the user answered No in ConfirmPrireTraApiKeyChange; it then holds the
        /// dismissal started there.
        /// </summary>
        public Task PendingDismissal { get; private set; }

        private async Task DismissAfterApiKeyChangeAsync(IDeliveryService deliveryService, IList<DeliveryKey> keys)
        {
            // A failure does not throw; it is reported from result.Error in an error dialog
            // captioned with the dismiss note.
            var result = await deliveryService.DismissAsync(keys, API_KEY_CHANGE_DISMISS_NOTE, confirm: true);
            if (result.Error != null)
            {
                m_appContext.DialogService.ShowError("Neodeslané účtenky prireTra se nepodařilo vyřadit z odesílání: " + result.Error,
                    API_KEY_CHANGE_DISMISS_NOTE);
            }
        }

        /// <summary>
        /// Maps any exception from the resolver to Unreadable with a null certificate, so the
        /// property getters that call it never throw from here.
        /// </summary>
        private EetCertificateState CheckEetCertificate(out System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            try
            {
                return m_certificateResolver.Check(Preferences.EetCertificateThumbprint, out certificate);
            }
            catch (Exception)
            {
                certificate = null;
                return EetCertificateState.Unreadable;
            }
        }

        /// <summary>
        /// Upper-cases only the first character, using the current culture; null or empty is
        /// returned unchanged. Example: "abc" becomes "Abc".
        /// </summary>
        private static string Capitalize(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Raised with true only after a successful save.
        /// </summary>
        public event Action<bool?> CloseRequested;

        /// <summary>
        /// Vyvolá se po návratu ze správy subjektů s aktuálně uloženým nastavením,
        /// aby se okno načetlo znovu.
        /// </summary>
        public event Action<Preferences> ReloadRequested;

        /// <summary>
        /// With unsaved changes: Cancel stays, Yes saves first and stays if saving fails, No goes
        /// on. Due to &amp;&amp; precedence the condition reads null || (true &amp;&amp;
        /// !TrySave()). Changes discarded by No are replaced by the reload that follows.
        /// </summary>
        private void ManageSubjects()
        {
            if (HasUnsavedChanges)
            {
                var answer = m_appContext.DialogService.AskYesNoCancel(
                    $"Nastavení subjektu „{Preferences.SubjectName}“ obsahuje neuložené změny.{Environment.NewLine}{Environment.NewLine}" +
                    "Chcete je před správou subjektů uložit? Při volbě Ne se neuložené změny zahodí.",
                    "Spravovat subjekty");
                // Storno správu subjektů neotevře, Ano uloží – při neuloženém nastavení se okno neotevře.
                if (answer == null || answer == true && !TrySave())
                {
                    return;
                }
            }

            // A reload copy of the stored preferences is requested afterwards even when nothing
            // was edited.
            m_appContext.WindowService.ShowSubjects(m_canSwitchSubject);
            // Okno subjektů mohlo zdejší nastavení změnit (přejmenování aktuálního subjektu) – okno ho načte znovu.
            ReloadRequested?.Invoke(m_appContext.PreferencesStore.Current.Copy());
        }

        /// <summary>
        /// An empty or null result is treated as cancel and keeps the current path.
        /// </summary>
        private void SelectReceiptPath()
        {
            var folder = m_appContext.DialogService.SelectFolder("Vyberte složku, kam se budou ukládat vytvoření účtenky", Preferences.SaveReceiptPath);

            if (!string.IsNullOrEmpty(folder))
            {
                this.Preferences.SaveReceiptPath = folder;
            }
        }

        private void SelectDbItemsPath()
        {
            // The starting file is resolved against the active subject's directory; this
            // dereferences ActiveContext without a null check.
            var file = m_appContext.DialogService.SelectFile(
                "Soubory CSV (*.csv)|*.csv|Všechny soubory (*.*)|*.*",
                AppPaths.ResolveDataFile(this.Preferences.DbFileName, m_appContext.SubjectManager.ActiveContext.Directory));

            // The path is stored as the dialog returned it.
            if (!string.IsNullOrEmpty(file))
            {
                this.Preferences.DbFileName = file;
            }
        }

        private void SelectPrintFont()
        {
            // A null font means cancel; otherwise name and size are written together.
            var font = m_appContext.DialogService.SelectFont(Preferences.PrintFontName, Preferences.PrintFontSize);
            if (font != null)
            {
                Preferences.PrintFontName = font.Name;
                Preferences.PrintFontSize = font.Size;
            }
        }

        /// <summary>
        /// Compares the edited instance with the store's current preferences.
        /// </summary>
        public bool HasUnsavedChanges => !Preferences.ContentEquals(m_appContext.PreferencesStore.Current);

        private void Save()
        {
            // The window is asked to close only when TrySave succeeds; validation or cancel keeps
            // it open.
            if (TrySave())
            {
                CloseRequested?.Invoke(true);
            }
        }

        /// <summary>Zkontroluje (a případně uloží) nastavení; true = uloženo. Používá ho uložení i odchod do správy subjektů.</summary>
        private bool TrySave()
        {
            // Order matters: validation comes first, so the key-change question and any dismissal
            // happen only for preferences the user agreed to save.
            if (!ValidatePreferences(Preferences))
            {
                return false;
            }

            if (!ConfirmPrireTraApiKeyChange())
            {
                return false;
            }

            // Replace runs before Save, so Save writes the edited preferences.
            this.m_appContext.PreferencesStore.Replace(this.Preferences);
            this.m_appContext.PreferencesStore.Save();
            return true;
        }

        /// <summary>
        /// Window placement goes to the application-wide settings, not the subject preferences, and
        /// is saved at once whether or not preferences are saved.
        /// </summary>
        public void SaveWindowPlacement(int left, int top, int width, int height)
        {
            m_appContext.AppSettingsStore.Current.PreferenceWindow = new WindowPlacement(left, top, width, height);
            m_appContext.AppSettingsStore.Save();
        }

        /// <summary>
        /// Ukáže nastavení, kvůli kterým provoz skončí chybou, a uživateli nabídne, jestli nastavení přesto uložit nebo se vrátit do okna nastavení ke změně.
        /// </summary>
        private bool ValidatePreferences(Preferences preferences)
        {
            // An invalid payment-method combination is the one hard block: it shows an error and
            // cannot be overridden.
            var paymentMethodsError = PreferenceValidator.PaymentMethods(preferences);
            if (paymentMethodsError != null)
            {
                m_appContext.DialogService.ShowError(paymentMethodsError + Environment.NewLine + Environment.NewLine +
                    "Nastavení nelze uložit – upravte ho na záložce Způsob platby.", "Uložení nastavení");
                return false;
            }

            // The same default normalisation as OnPaymentMethodsChanged, applied to the instance
            // being saved.
            var currentDefault = PaymentMethodInfo.GetDefault(preferences);
            if (currentDefault.HasValue)
            {
                preferences.DefaultPaymentMethod = currentDefault.Value;
            }

            // Every other problem is collected and offered as a warning the user may override. At
            // most one message is added per field, since each error ?? warning pair yields one.
            var validationErrors = new List<string>();
            AddToValidationErrors(PreferenceValidator.TaxIdNumber(preferences.TaxIdNumber), validationErrors);
            AddToValidationErrors(PreferenceValidator.BusinessId(preferences.BusinessId, preferences.IsEetEnabled) ??
                PreferenceValidator.EetBusinessIdWarning(preferences.BusinessId, preferences.IsEetEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.CashRegisterId(preferences.CashRegisterId, preferences.IsEetEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.RevenueNumber(preferences.DisplayReceiptNumber), validationErrors);
            AddToValidationErrors(PreferenceValidator.Swift(preferences.QrCodeSwift, preferences.IsQrCodePaymentEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.Iban(preferences.QrCodeIban, preferences.IsQrCodePaymentEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.SpecificSymbol(preferences.QrCodeSpecificSymbol, preferences.IsQrCodePaymentEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.Eic(preferences.Eic, preferences.IsEetEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.DelegatingEic(preferences.EetDelegatingEic) ??
                PreferenceValidator.DelegatingEicWarning(preferences.EetDelegatingEic, preferences.Eic), validationErrors);
            AddToValidationErrors(PreferenceValidator.EetOverdueDays(preferences.EetOverdueDays), validationErrors);
            AddToValidationErrors(PreferenceValidator.PrireTraApiKey(preferences.PrireTraApiKey, preferences.IsPrireTraEnabled), validationErrors);
            AddToValidationErrors(PreferenceValidator.PrireTraOverdueDays(preferences.PrireTraOverdueDays), validationErrors);
            // The archive folder is checked against the other subjects' stored folders.
            AddToValidationErrors(PreferenceValidator.SharedArchivePath(preferences.SaveReceiptPath, GetOtherSubjectArchivePaths()), validationErrors);

            // No messages means saving proceeds without a dialog.
            if (validationErrors.Count == 0)
            {
                return true;
            }

            var errors = new StringBuilder();
            errors.AppendLine("Při kontrole nastavení aplikace byly nalezeny tyto chyby:");
            foreach (var error in validationErrors.Where(error => !string.IsNullOrEmpty(error)))
            {
                errors.AppendLine(error);
            }
            errors.AppendLine().AppendLine("Chcete pokračovat v ukládání nastavení (Ok), nebo se vrátit do nastavení (Storno)");

            // Returns the user's choice: OK keeps saving, Cancel returns to the form.
            return m_appContext.DialogService.Confirm(errors.ToString(), "Uložení nastavení");
        }

        /// <summary>Složky archivu účtenek ostatních subjektů – z načtených uložených nastavení, nikoli ze zdejší bezprostřední úpravy.</summary>
        private IEnumerable<KeyValuePair<string, string>> GetOtherSubjectArchivePaths()
        {
            // Lazily enumerated, so subject contexts are read only when the validator iterates.
            // Each pair is a subject name and that subject's stored SaveReceiptPath.
            var subjectManager = m_appContext.SubjectManager;
            return subjectManager.Subjects
                .Where(subject => subject.Id != subjectManager.ActiveSubjectId)
                .Select(subject => new KeyValuePair<string, string>(subject.Name, subjectManager.GetContext(subject.Id).PreferencesStore.Current.SaveReceiptPath));
        }

        /// <summary>
        /// Null and empty messages are skipped, so only real messages are counted.
        /// </summary>
        private static void AddToValidationErrors(string validationError, List<string> validationErrors)
        {
            if (!string.IsNullOrEmpty(validationError))
            {
                validationErrors.Add(validationError);
            }
        }
    }
}
