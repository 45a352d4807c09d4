/*
 * Backs the preferences window by editing one Preferences object in place and exposing its fields
 * as bindable properties. A handler on Preferences.PropertyChanged re-raises those changes under
 * this view model's names and refreshes the properties derived from them. Per-field validation
 * comes from the IDataErrorInfo indexer. Commands open dialogs through the app context's dialog
 * service and test the EET and prireTra connections asynchronously, with a busy flag that blocks a
 * second test while one runs. Saving validates, asks about unsent prireTra deliveries when the API
 * key changed, and then replaces and saves the store's current preferences. The prireTra key is
 * shown as plain text but stored protected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;


namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Implements IDataErrorInfo so the view can ask the indexer for an error message per bound
    /// property name, while Error stays empty.
    /// </summary>
    public sealed class PreferenceWindowViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// Base caption; WindowTitle appends the trimmed subject name to it when one is set.
        /// </summary>
        private const string WINDOW_CAPTION = "Nastavení mikroKASA";

        private readonly IAppContext m_appContext;
        /// <summary>
        /// Used only through CheckEetCertificate, which turns the stored thumbprint into a state
        /// and, when it can be loaded, the certificate itself.
        /// </summary>
        private readonly EetCertificateResolver m_certificateResolver;
        private readonly IEetConnectionTester m_connectionTester;
        /// <summary>
        /// Handed unchanged to WindowService.ShowSubjects when subjects are managed from this
        /// window.
        /// </summary>
        private readonly bool m_canSwitchSubject;
        /// <summary>
        /// Together with m_lastEic, this holds the identifier values at the last time either field
        /// was left. OfferIdentifierSync compares against them to tell a real edit from simply
        /// leaving the field.
        /// </summary>
        private string m_lastTaxIdNumber;
        private string m_lastEic;
        /// <summary>
        /// Backing field for IsTestingEetConnection, which is also the CanExecute condition of
        /// TestEetConnectionCommand.
        /// </summary>
        private bool m_isTestingEetConnection;
        private readonly IPrireTraConnectionTester m_prireTraConnectionTester;
        private bool m_isTestingPrireTraConnection;
        /// <summary>
        /// Exact text in the key box, untrimmed and never null; it may differ from the stored key
        /// by surrounding whitespace.
        /// </summary>
        private string m_prireTraApiKey;
        /// <summary>
        /// Trimmed key last written to Preferences. The setter compares against it so that
        /// whitespace-only edits do not rewrite the stored value.
        /// </summary>
        private string m_appliedPrireTraApiKey;
        /// <summary>
        /// Protected string as loaded from the profile, or "" when none was stored. It is written
        /// back when the user types the original key again.
        /// </summary>
        private readonly string m_originalProtectedPrireTraApiKey;
        /// <summary>
        /// Plain key recovered at open, or null when the stored value could not be unprotected.
        /// </summary>
        private readonly string m_originalPrireTraApiKey;

        /// <summary>
        /// Optional collaborators that are passed as null are replaced with new default instances.
        /// Only preferences and appContext are required.
        /// </summary>
        public PreferenceWindowViewModel(Preferences preferences, IAppContext appContext, EetCertificateResolver certificateResolver = null,
            IEetConnectionTester connectionTester = null, bool canSwitchSubject = false, IPrireTraConnectionTester prireTraConnectionTester = null)
        {
            // The given Preferences is edited directly; every setter in this class writes into
            // this same object.
            Preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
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
            // Show and Remove are enabled only while a non-blank thumbprint is set. Removing sets
            // it to null, and the handler below then refreshes the certificate properties.
            ShowEetCertificateCommand = new RelayCommand(ShowEetCertificate, () => HasEetCertificate);
            RemoveEetCertificateCommand = new RelayCommand(() => Preferences.EetCertificateThumbprint = null, () => HasEetCertificate);
            // The returned Task is discarded by the command, so TestEetConnectionAsync handles its
            // own errors and reports them through dialogs.
            TestEetConnectionCommand = new RelayCommand(
                () => TestEetConnectionAsync(),
                () => !IsTestingEetConnection);
            // The prireTra test command follows the same pattern: a fallback tester, and disabled
            // while a test runs.
            m_prireTraConnectionTester = prireTraConnectionTester ?? new PrireTraConnectionTester();
            TestPrireTraConnectionCommand = new RelayCommand(
                () => TestPrireTraConnectionAsync(),
                () => !IsTestingPrireTraConnection);
            // API klíč se v okně zobrazuje jako čitelný text, v profilu je uložený chráněný
            m_originalProtectedPrireTraApiKey = Preferences.PrireTraApiKey ?? "";
            // An unreadable stored key leaves m_originalPrireTraApiKey null and the box empty. The
            // protected string is still kept in Preferences until a non-blank key is typed,
            // because the applied value starts as "" and clearing the box then changes nothing.
            m_originalPrireTraApiKey = SecretProtector.TryUnprotect(Preferences.PrireTraApiKey, out string originalKey)
                ? originalKey
                : null;
            // The box shows "" both when no key is stored and when the stored key could not be
            // read.
            m_prireTraApiKey = m_originalPrireTraApiKey ?? "";
            // The applied value starts as the trimmed displayed key, so the first setter call
            // writes to Preferences only if the trimmed text really differs.
            m_appliedPrireTraApiKey = m_prireTraApiKey.Trim();
            // Baselines for the DIČ/EIC synchronization, taken from the values loaded into the
            // window.
            m_lastTaxIdNumber = Preferences.TaxIdNumber;
            m_lastEic = Preferences.Eic;

            // The handler translates Preferences change names into the names this view model
            // exposes, and re-raises related names where one value affects another's display or
            // validation. It is never unsubscribed.
            Preferences.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    // PrintFontDisplayName is built from both the font name and the size, so
                    // either change refreshes it.
                    case nameof(Preferences.PrintFontName):
                    case nameof(Preferences.PrintFontSize):
                        OnPropertyChanged(nameof(PrintFontDisplayName));
                        break;
                    case nameof(Preferences.PrintMode):
                        OnPropertyChanged(nameof(IsPrintEnabled));
                        break;
                    // SubjectName is mirrored read-only here, and WindowTitle depends on it.
                    case nameof(Preferences.SubjectName):
                        OnPropertyChanged(e.PropertyName);
                        OnPropertyChanged(nameof(WindowTitle));
                        break;
                    // These wrappers share their names with Preferences, so re-raising the same
                    // name makes bindings re-read the value and re-query the indexer for its
                    // error.
                    case nameof(Preferences.TaxIdNumber):
                    case nameof(Preferences.BusinessId):
                    case nameof(Preferences.CashRegisterId):
                    case nameof(Preferences.ReceiptNumberPrefix):
                    case nameof(Preferences.ReceiptNumberNumber):
                    case nameof(Preferences.ReceiptNumberPostfix):
                    case nameof(Preferences.QrCodeSwift):
                    case nameof(Preferences.QrCodeIban):
                    case nameof(Preferences.QrCodeSpecificSymbol):
                    case nameof(Preferences.EetOverdueDays):
                    case nameof(Preferences.PrireTraOverdueDays):
                        OnPropertyChanged(e.PropertyName);
                        break;
                    // The QR validators receive the enabled flag, so toggling QR payment
                    // re-validates its three fields. QR is also a payment method, so the payment
                    // list and default are refreshed too.
                    case nameof(Preferences.IsQrCodePaymentEnabled):
                        OnPropertyChanged(nameof(Preferences.QrCodeSwift));
                        OnPropertyChanged(nameof(Preferences.QrCodeIban));
                        OnPropertyChanged(nameof(Preferences.QrCodeSpecificSymbol));
                        OnPaymentMethodsChanged();
                        break;
                    case nameof(Preferences.IsCashPaymentEnabled):
                    case nameof(Preferences.IsCardPaymentEnabled):
                    case nameof(Preferences.IsNoPaymentEnabled):
                        OnPaymentMethodsChanged();
                        break;
                    // DelegatingEicWarning compares the delegating EIC with Eic, so a change to
                    // Eic also re-validates the delegating field.
                    case nameof(Preferences.Eic):
                        OnPropertyChanged(nameof(Preferences.Eic));
                        OnPropertyChanged(nameof(Preferences.EetDelegatingEic));
                        break;
                    case nameof(Preferences.EetDelegatingEic):
                        OnPropertyChanged(nameof(Preferences.EetDelegatingEic));
                        break;
                    // The three certificate properties are computed from the thumbprint, and the
                    // description and problem flag run a fresh certificate check on each read.
                    case nameof(Preferences.EetCertificateThumbprint):
                        OnPropertyChanged(nameof(HasEetCertificate));
                        OnPropertyChanged(nameof(EetCertificateDescription));
                        OnPropertyChanged(nameof(HasEetCertificateProblem));
                        break;
                    // Enabling prireTra changes whether a key is required, so the key error is
                    // refreshed just as for a key change.
                    case nameof(Preferences.IsPrireTraEnabled):
                    // Raises the key presence and error properties. It does not raise
                    // PrireTraApiKey itself, because the text box value lives in m_prireTraApiKey.
                    case nameof(Preferences.PrireTraApiKey):
                        OnPrireTraApiKeyChanged();
                        break;
                    // Eic, BusinessId and CashRegisterId are validated with IsEetEnabled, so
                    // toggling EET re-queries their errors.
                    case nameof(Preferences.IsEetEnabled):
                        // zapnutí / vypnutí EET mění kontrolu EIC, čísla provozovny a čísla pokladního zařízení
                        OnPropertyChanged(nameof(Preferences.Eic));
                        OnPropertyChanged(nameof(Preferences.BusinessId));
                        OnPropertyChanged(nameof(Preferences.CashRegisterId));
                        break;
                }
            };
        }

        public Preferences Preferences { get; }
        /// <summary>
        /// The size is rounded with Math.Round's default midpoint-to-even rule, so 10.5 shows as 10
        /// and 11.5 as 12.
        /// </summary>
        public string PrintFontDisplayName => Preferences.PrintFontName + " (velikost " + Math.Round(Preferences.PrintFontSize) + ")";
        public bool IsPrintEnabled => Preferences.PrintMode != PrintMode.DoNotPrint;
        /// <summary>
        /// Example: SubjectName "  Shop " gives the caption followed by " – Shop". A null or
        /// whitespace name gives the bare caption.
        /// </summary>
        public string WindowTitle => string.IsNullOrWhiteSpace(Preferences.SubjectName)
            ? WINDOW_CAPTION
            : WINDOW_CAPTION + " – " + Preferences.SubjectName.Trim();
        public string SubjectName => Preferences.SubjectName;
        /// <summary>
        /// These wrappers do not raise PropertyChanged themselves. Writing to Preferences raises
        /// its event, and the constructor's handler re-raises the same name here.
        /// </summary>
        public string TaxIdNumber
        {
            get { return Preferences.TaxIdNumber; }
            set { Preferences.TaxIdNumber = value; }
        }
        public string BusinessId
        {
            get { return Preferences.BusinessId; }
            set { Preferences.BusinessId = value; }
        }
        public string CashRegisterId
        {
            get { return Preferences.CashRegisterId; }
            set { Preferences.CashRegisterId = value; }
        }
        public string ReceiptNumberPrefix
        {
            get { return Preferences.ReceiptNumberPrefix; }
            set { Preferences.ReceiptNumberPrefix = value; }
        }
        public int ReceiptNumberNumber
        {
            get { return Preferences.ReceiptNumberNumber; }
            set { Preferences.ReceiptNumberNumber = value; }
        }
        public string ReceiptNumberPostfix
        {
            get { return Preferences.ReceiptNumberPostfix; }
            set { Preferences.ReceiptNumberPostfix = value; }
        }
        public string QrCodeSwift
        {
            get { return Preferences.QrCodeSwift; }
            set { Preferences.QrCodeSwift = value; }
        }
        public string QrCodeIban
        {
            get { return Preferences.QrCodeIban; }
            set { Preferences.QrCodeIban = value; }
        }
        public string QrCodeSpecificSymbol
        {
            get { return Preferences.QrCodeSpecificSymbol; }
            set { Preferences.QrCodeSpecificSymbol = value; }
        }
        public string Eic
        {
            get { return Preferences.Eic; }
            set { Preferences.Eic = value; }
        }
        public string EetDelegatingEic
        {
            get { return Preferences.EetDelegatingEic; }
            set { Preferences.EetDelegatingEic = value; }
        }
        public int EetOverdueDays
        {
            get { return Preferences.EetOverdueDays; }
            set { Preferences.EetOverdueDays = value; }
        }
        public int PrireTraOverdueDays
        {
            get { return Preferences.PrireTraOverdueDays; }
            set { Preferences.PrireTraOverdueDays = value; }
        }
        /// <summary>
        /// Recomputed from the enabled flags on every read. OnPaymentMethodsChanged raises it
        /// whenever a payment flag changes.
        /// </summary>
        public IReadOnlyList<PaymentMethodInfo> DefaultPaymentMethodOptions => PaymentMethodInfo.GetEnabled(Preferences);
        /// <summary>
        /// A null result means the enabled payment methods are acceptable. HasPaymentMethodsError
        /// relies on that.
        /// </summary>
        public string PaymentMethodsError => PreferenceValidator.PaymentMethods(Preferences);
        public bool HasPaymentMethodsError => PaymentMethodsError != null;

        /// <summary>
        /// Moves the default payment method to the one GetDefault picks for the current flags. When
        /// GetDefault returns null, the existing default is left as is. It then refreshes the
        /// option list and the error properties.
        /// </summary>
        private void OnPaymentMethodsChanged()
        {
            PaymentMethod? valid = PaymentMethodInfo.GetDefault(Preferences);
            if (valid.HasValue)
            {
                Preferences.DefaultPaymentMethod = valid.Value;
            }

            OnPropertyChanged(nameof(DefaultPaymentMethodOptions));
            OnPropertyChanged(nameof(PaymentMethodsError));
            OnPropertyChanged(nameof(HasPaymentMethodsError));
        }

        /// <summary>
        /// Returns the validator's message for the bound property, or null when it is valid. Names
        /// not listed here get "", which also reports no error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(TaxIdNumber):
                        return PreferenceValidator.TaxIdNumber(Preferences.TaxIdNumber);
                    // A hard BusinessId error takes precedence. Only when there is none is the EET
                    // warning for an empty value shown, so the field displays at most one message.
                    case nameof(BusinessId):
                        // prázdné + EET → jen upozornění
                        return PreferenceValidator.BusinessId(Preferences.BusinessId, Preferences.IsEetEnabled)
                               ?? PreferenceValidator.EetBusinessIdWarning(Preferences.BusinessId, Preferences.IsEetEnabled);
                    case nameof(CashRegisterId):
                        return PreferenceValidator.CashRegisterId(Preferences.CashRegisterId, Preferences.IsEetEnabled);
                    // The three receipt-number parts are checked together on the composed
                    // DisplayReceiptNumber, so a problem in any part shows the same message on all
                    // three fields.
                    case nameof(ReceiptNumberPrefix):
                    case nameof(ReceiptNumberPostfix):
                    case nameof(ReceiptNumberNumber):
                        return PreferenceValidator.RevenueNumber(Preferences.DisplayReceiptNumber);
                    case nameof(QrCodeSwift):
                        return PreferenceValidator.Swift(Preferences.QrCodeSwift, Preferences.IsQrCodePaymentEnabled);
                    case nameof(QrCodeIban):
                        return PreferenceValidator.Iban(Preferences.QrCodeIban, Preferences.IsQrCodePaymentEnabled);
                    case nameof(QrCodeSpecificSymbol):
                        return PreferenceValidator.SpecificSymbol(Preferences.QrCodeSpecificSymbol, Preferences.IsQrCodePaymentEnabled);
                    case nameof(Eic):
                        return PreferenceValidator.Eic(Preferences.Eic, Preferences.IsEetEnabled);
                    // Format errors of the delegating EIC come first; the warning that compares it
                    // with Eic is shown only when the format passes.
                    case nameof(EetDelegatingEic):
                        return PreferenceValidator.DelegatingEic(Preferences.EetDelegatingEic)
                               ?? PreferenceValidator.DelegatingEicWarning(Preferences.EetDelegatingEic, Preferences.Eic);
                    case nameof(EetOverdueDays):
                        return PreferenceValidator.EetOverdueDays(Preferences.EetOverdueDays);
                    case nameof(PrireTraOverdueDays):
                        return PreferenceValidator.PrireTraOverdueDays(Preferences.PrireTraOverdueDays);
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// No object-level error is reported; all validation is per property through the indexer.
        /// </summary>
        public string Error => string.Empty;

        #region Commands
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
        /// A whitespace-only thumbprint counts as no certificate, just like null.
        /// </summary>
        public bool HasEetCertificate => !string.IsNullOrWhiteSpace(Preferences.EetCertificateThumbprint);
        /// <summary>
        /// Every read runs CheckEetCertificate, so the text follows the certificate store's current
        /// state rather than a cached result.
        /// </summary>
        public string EetCertificateDescription
        {
            get
            {
                if (!HasEetCertificate)
                {
                    return "Certifikát není vybraný – použije se platný certifikát podle EIC.";
                }

                // CheckEetCertificate never throws. On failure it yields NotFound with a null
                // certificate, which selects the thumbprint-only text below.
                EetCertificateState state = CheckEetCertificate(out System.Security.Cryptography.X509Certificates.X509Certificate2 certificate);
                string validity = EetCertificateResolver.Describe(state, certificate);
                // When the certificate cannot be loaded, the thumbprint is shown with the state
                // text. Otherwise the subject and validity are shown, and a request to pick
                // another certificate is added unless the state is Valid.
                return certificate == null
                    ? "Certifikát s otiskem " + Preferences.EetCertificateThumbprint + " " + validity
                    : "Vydán pro: " + EetCertificateResolver.GetSubjectName(certificate) + Environment.NewLine
                      + "Platnost: " + Capitalize(validity) + (state == EetCertificateState.Valid ? "" : " – vyberte jiný certifikát.");
            }
        }
        /// <summary>
        /// With no thumbprint there is no problem to flag. Only a selected certificate that is not
        /// in the Valid state counts.
        /// </summary>
        public bool HasEetCertificateProblem => HasEetCertificate && CheckEetCertificate(out _) != EetCertificateState.Valid;

        /// <summary>
        /// SetField raises the change notification when the value changes. The flag is set only
        /// inside TestEetConnectionAsync.
        /// </summary>
        public bool IsTestingEetConnection
        {
            get => m_isTestingEetConnection;
            private set => SetField(ref m_isTestingEetConnection, value, nameof(IsTestingEetConnection));
        }

        /// <summary>
        /// Volá pohled při opuštění pole DIČ – nabídne nastavení EIC stejnou hodnotou.
        /// </summary>
        public void CompleteTaxIdNumberEdit()
        {
            // The new value is read before the call because setOther may change the other field
            // but not this one.
            string newValue = Preferences.TaxIdNumber;
            OfferIdentifierSync(m_lastTaxIdNumber, newValue, Preferences.Eic, "DIČ", "EIC", value => Preferences.Eic = value);
            // Both baselines are refreshed, because the confirmation may have changed the other
            // field. Without this, leaving the other field later would treat the synced value as a
            // fresh edit and ask again.
            m_lastTaxIdNumber = Preferences.TaxIdNumber;
            m_lastEic = Preferences.Eic;
        }

        /// <summary>
        /// Volá pohled při opuštění pole EIC – nabídne nastavení DIČ stejnou hodnotou.
        /// </summary>
        public void CompleteEicEdit()
        {
            string newValue = Preferences.Eic;
            OfferIdentifierSync(m_lastEic, newValue, Preferences.TaxIdNumber, "EIC", "DIČ", value => Preferences.TaxIdNumber = value);
            m_lastTaxIdNumber = Preferences.TaxIdNumber;
            m_lastEic = Preferences.Eic;
        }

        /// <summary>
        /// Offers to copy a changed identifier into its counterpart and writes it through setOther
        /// only when the user confirms. Example: old "CZ1", new "CZ2" and other "CZ1" asks whether
        /// to change the other field as well. With other "CZ9" nothing is asked, and with an empty
        /// other field the user is asked whether to fill it.
        /// </summary>
        private void OfferIdentifierSync(string oldValue, string newValue, string otherValue, string name, string otherName, Action<string> setOther)
        {
            // Nothing is offered when the value did not change (null and "" count as equal), when
            // the new value is blank, or when the other field already holds it.
            if (string.Equals(oldValue ?? "", newValue ?? "", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(newValue)
                || string.Equals(otherValue, newValue, StringComparison.Ordinal))
            {
                return;
            }

            // změna dává smysl jen když druhé pole nebylo vyplněné nebo bylo se stejnou hodnotou
            bool shouldOffer = string.IsNullOrWhiteSpace(otherValue) || string.Equals(otherValue, oldValue, StringComparison.Ordinal);
            if (!shouldOffer)
            {
                return;
            }

            // The question text depends on whether the other field is empty or was equal to the
            // old value; the title joins both field names.
            string question = string.IsNullOrWhiteSpace(otherValue)
                ? otherName + " není vyplněné. Nastavit " + otherName + " stejně jako " + name + " (" + newValue + ")?"
                : "Změnili jste " + name + " z " + oldValue + " na " + newValue + ". Změnit stejně i " + otherName + "?";
            if (m_appContext.DialogService.Confirm(question, name + " a " + otherName))
            {
                setOther(newValue);
            }
        }

        /// <summary>
        /// The certificate picker is titled with the current EIC when one is set. A null result is
        /// treated as a cancel and keeps the existing thumbprint.
        /// </summary>
        private void SelectEetCertificate()
        {
            string selected = m_appContext.DialogService.SelectCertificate(
                "Certifikát pro EET",
                "Vyberte certifikát pro podpis účtenek EET" + (string.IsNullOrWhiteSpace(Preferences.Eic) ? "." : " (EIC " + Preferences.Eic + ")."));
            if (selected != null)
            {
                Preferences.EetCertificateThumbprint = selected;
            }
        }

        private void ShowEetCertificate()
        {
            // A false return is reported to the user as the thumbprint not being found in the
            // certificate store.
            bool shown = m_appContext.DialogService.ShowCertificate(Preferences.EetCertificateThumbprint);
            if (!shown)
            {
                m_appContext.DialogService.ShowWarning("Certifikát s tímto otiskem není v úložišti certifikátů Windows.", "Certifikát pro EET");
            }
        }

        /// <summary>
        /// Ověří spojení s EET (test echo) s aktuálním, ještě neuloženým vyplněním.
        /// </summary>
        public async Task TestEetConnectionAsync()
        {
            // Reentry guard that also covers direct calls to this public method, not only the
            // disabled command.
            if (IsTestingEetConnection)
            {
                return;
            }

            // The flag is raised before the await and cleared in finally, so the command
            // re-enables even when the tester throws.
            IsTestingEetConnection = true;
            EetConnectionTestResult result;
            try
            {
                // The unsaved Preferences are tested. When there is no active context, null is
                // passed as the directory.
                result = await m_connectionTester.TestAsync(Preferences, m_appContext.SubjectManager.ActiveContext?.Directory);
            }
            catch (Exception exception)
            {
                // Any exception becomes a failed result carrying the exception message, so it is
                // shown in the error dialog below.
                result = new EetConnectionTestResult(false, "Spojení s EET nelze ověřit: " + exception.Message, false);
            }
            finally
            {
                IsTestingEetConnection = false;
            }

            // Failure shows an error, success with warnings shows a warning, and plain success
            // shows an info message, all under the same title.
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
        #endregion
        #region prireTra nastavení
        public RelayCommand TestPrireTraConnectionCommand { get; }

        /// <summary>
        /// The property bound to the key text box. It keeps the raw text, raises its own change,
        /// and only passes a trimmed, protected form to Preferences when the trimmed key differs
        /// from the last applied one.
        /// </summary>
        public string PrireTraApiKey
        {
            get => m_prireTraApiKey;
            set
            {
                // Null is stored as "", so the field never holds null and the ordinal comparison
                // below works.
                string normalized = value ?? "";
                if (string.Equals(normalized, m_prireTraApiKey, StringComparison.Ordinal))
                {
                    return;
                }

                m_prireTraApiKey = normalized;
                OnPropertyChanged(nameof(PrireTraApiKey));

                // do profilu jde oříznutá hodnota, jen když se oříznutý klíč změnil
                string trimmed = normalized.Trim();
                // Changes in surrounding whitespace stop here. Only the text box is updated, and
                // Preferences.PrireTraApiKey is not rewritten. Example: "abc" then "abc " keeps the
                // stored value, but "abc" then "abd" stores Protect("abd").
                if (string.Equals(trimmed, m_appliedPrireTraApiKey, StringComparison.Ordinal))
                {
                    return;
                }

                // Example: with original key "abc", typing "abd" stores Protect("abd"), and typing
                // "abc" back restores m_originalProtectedPrireTraApiKey exactly.
                m_appliedPrireTraApiKey = trimmed;
                // The profile keeps the key protected and the window shows it as plain text. A
                // blank key is stored as "", and the other branches store it protected. If the
                // trimmed key matches the key loaded at open, the original protected string is put
                // back instead of protecting it again. That keeps the stored value identical to
                // the saved one, so typing the old key back does not count as an unsaved change
                // and does not trigger the question in ConfirmPrireTraApiKeyChange.
                Preferences.PrireTraApiKey = trimmed.Length == 0
                    ? ""
                    : string.Equals(trimmed, m_originalPrireTraApiKey, StringComparison.Ordinal)
                        ? m_originalProtectedPrireTraApiKey   // nezměněný klíč → původní chráněná hodnota
                        : SecretProtector.Protect(trimmed);
                // Writing Preferences.PrireTraApiKey also fires the handler, which calls this
                // again, so the key error properties end up raised twice.
                OnPrireTraApiKeyChanged();
            }
        }
        /// <summary>
        /// Checks the stored protected string, not the text box. An unreadable original key still
        /// counts as present until it is replaced.
        /// </summary>
        public bool HasPrireTraApiKey => !string.IsNullOrEmpty(Preferences.PrireTraApiKey);
        /// <summary>
        /// Validated on the stored value together with IsPrireTraEnabled, so enabling prireTra can
        /// turn an empty key into an error.
        /// </summary>
        public string PrireTraApiKeyError => PreferenceValidator.PrireTraApiKey(Preferences.PrireTraApiKey, Preferences.IsPrireTraEnabled);
        public bool HasPrireTraApiKeyError => PrireTraApiKeyError != null;

        /// <summary>
        /// Same pattern as IsTestingEetConnection; the flag is the CanExecute condition of
        /// TestPrireTraConnectionCommand.
        /// </summary>
        public bool IsTestingPrireTraConnection
        {
            get => m_isTestingPrireTraConnection;
            private set => SetField(ref m_isTestingPrireTraConnection, value, nameof(IsTestingPrireTraConnection));
        }

        /// <summary>
        /// Raised from the key setter and from the handler for both the key and the
        /// IsPrireTraEnabled flag.
        /// </summary>
        private void OnPrireTraApiKeyChanged()
        {
            OnPropertyChanged(nameof(HasPrireTraApiKey));
            OnPropertyChanged(nameof(PrireTraApiKeyError));
            OnPropertyChanged(nameof(HasPrireTraApiKeyError));
        }

        /// <summary>
        /// Ověří spojení s prireTra s aktuálními (ještě neuloženými) přihlašovacími údaji.
        /// </summary>
        public async Task TestPrireTraConnectionAsync()
        {
            // Reentry guard for direct calls; the command is disabled while a test runs.
            if (IsTestingPrireTraConnection)
            {
                return;
            }

            // The test needs the plain key, so it is unprotected from Preferences. An unreadable
            // value ends with an error dialog, and the busy flag is never set.
            if (!SecretProtector.TryUnprotect(Preferences.PrireTraApiKey, out string apiKey))
            {
                m_appContext.DialogService.ShowError(PreferenceValidator.PrireTraApiKeyUnreadableError, "Ověření spojení s prireTra");
                return;
            }

            // Set before the await and cleared in finally so that a thrown exception still
            // re-enables the command.
            IsTestingPrireTraConnection = true;
            PrireTraConnectionTestResult result;
            try
            {
                result = await m_prireTraConnectionTester.TestAsync(apiKey);
            }
            catch (Exception exception)
            {
                // Exceptions are converted into a failed result so they reach the error dialog
                // with their message.
                result = new PrireTraConnectionTestResult(false, "Spojení s prireTra nelze ověřit: " + exception.Message);
            }
            finally
            {
                IsTestingPrireTraConnection = false;
            }

            if (result.IsSuccess)
            {
                m_appContext.DialogService.ShowInfo(result.Message, "Ověření spojení s prireTra");
            }
            else
            {
                m_appContext.DialogService.ShowError(result.Message, "Ověření spojení s prireTra");
            }
        }

        #endregion prireTra nastavení

        /// <summary>
        /// Při změně přístupového klíče prireTra se zeptá, co s neodeslanými účtenkami aktivního subjektu;
        /// odpověď „Ne“ je vyřadí z odesílání s poznámkou. <c>true</c> = pokračovat v ukládání.
        /// </summary>
        private bool ConfirmPrireTraApiKeyChange()
        {
            // No question is asked when there was no readable original key, when the new stored
            // key cannot be read or is empty, or when it equals the original. So clearing the key
            // or setting one for the first time always continues.
            if (string.IsNullOrEmpty(m_originalPrireTraApiKey)
                || !SecretProtector.TryUnprotect(Preferences.PrireTraApiKey, out string newKey)
                || string.IsNullOrEmpty(newKey)
                || string.Equals(newKey, m_originalPrireTraApiKey, StringComparison.Ordinal))
            {
                return true; // nezměněný (resp. nezadaný nově) klíč
            }

            // Deliveries are matched against the active subject's id, so unsent receipts of other
            // subjects are not touched.
            string subjectId = m_appContext.SubjectManager.ActiveSubjectId;
            // Only unsent deliveries of the active subject with the prireTra target count. If there
            // is no delivery service, the list is empty and saving goes on without a question.
            List<DeliveryKey> keys = m_appContext.DeliveryService?.GetUnsentDeliveries()
                .Where(delivery => delivery.Key.SubjectId == subjectId && delivery.Key.Target == DeliveryTarget.PrireTra)
                .Select(delivery => delivery.Key).ToList() ?? new List<DeliveryKey>();
            if (keys.Count == 0)
            {
                return true;
            }

            // The three answers map to sending the receipts with the new key, dismissing them with
            // a note, or cancelling the save.
            bool? choice = m_appContext.DialogService.AskYesNoCancel(
                "Neodeslané účtenky do prireTra: " + keys.Count + ". Odeslat je do firmy s novým přístupovým klíčem?"
                + Environment.NewLine + Environment.NewLine
                + "Ano – odešlou se do firmy v DUELu, ke které patří nový klíč." + Environment.NewLine
                + "Ne – vyřadí se z odesílání s poznámkou „" + API_KEY_CHANGE_DISMISS_NOTE + "“ (vrátit je jde v okně Tržby)." + Environment.NewLine
                + "Storno – nastavení se neuloží.",
                API_KEY_CHANGE_DISMISS_NOTE);

            // Null is the cancel answer; returning false makes TrySave stop before anything is
            // stored.
            if (choice == null)
            {
                return false; // storno – nastavení se neuloží
            }

            // On “No” the dismissal starts without being awaited, and the save goes on. On “Yes”
            // nothing is done here, and the deliveries stay queued.
            if (choice == false)
            {
                PendingDismissal = DismissAfterApiKeyChangeAsync(m_appContext.DeliveryService, keys);
            }

            return true;
        }

        /// <summary>
        /// Probíhající vyřazení neodeslaných účtenek prireTra po změně přístupového klíče (odpověď „Ne“).
        /// </summary>
        public Task PendingDismissal { get; private set; }

        /// <summary>
        /// Reports a returned error through a dialog. An exception thrown by DismissAsync is not
        /// caught here and faults the task held in PendingDismissal.
        /// </summary>
        private async Task DismissAfterApiKeyChangeAsync(IDeliveryService deliveryService, IList<DeliveryKey> keys)
        {
            DeliveryChangeResult result = await deliveryService.DismissAsync(keys, API_KEY_CHANGE_DISMISS_NOTE, true);
            if (result.Error != null)
            {
                m_appContext.DialogService.ShowError("Neodeslané účtenky prireTra se nepodařilo vyřadit z odesílání: " + result.Error,
                    API_KEY_CHANGE_DISMISS_NOTE);
            }
        }

        /// <summary>
        /// Used as the dismissal note, as the dialog title, and inside the question text, so all
        /// three show the same wording.
        /// </summary>
        public const string API_KEY_CHANGE_DISMISS_NOTE = "Změna přístupového klíče prireTra";

        /// <summary>
        /// Wraps the resolver so that any exception becomes NotFound with a null certificate, which
        /// keeps the description and problem getters from throwing.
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
                return EetCertificateState.NotFound;
            }
        }

        /// <summary>
        /// Upper-cases only the first character with the current culture. Example: "valid until"
        /// becomes "Valid until"; null or "" is returned unchanged.
        /// </summary>
        private static string Capitalize(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Raised with true only after TrySave succeeds in Save.
        /// </summary>
        public event Action<bool?> CloseRequested;

        /// <summary>
        /// Po správě subjektů předá kopii uloženého nastavení aktivního subjektu.
        /// </summary>
        public event Action<Preferences> ReloadRequested;

        /// <summary>
        /// With unsaved changes it asks first: cancel stops, Yes saves and stops if the save fails,
        /// and No continues without saving. After the subjects window closes, ReloadRequested
        /// receives a copy of the store's current preferences, so the unsaved edits are replaced by
        /// the view's handler.
        /// </summary>
        private void ManageSubjects()
        {
            if (HasUnsavedChanges)
            {
                bool? decision = m_appContext.DialogService.AskYesNoCancel(
                    "Nastavení subjektu „" + Preferences.SubjectName + "“ obsahuje neuložené změny." + Environment.NewLine + Environment.NewLine
                    + "Chcete je před správou subjektů uložit? Při volbě Ne se neuložené změny zahodí.", "Spravovat subjekty");
                if (!decision.HasValue || (decision.Value && !TrySave()))
                {
                    return;
                }
            }

            // This call runs before the copy is taken, because the active subject, and with it
            // PreferencesStore.Current, may change inside it.
            m_appContext.WindowService.ShowSubjects(m_canSwitchSubject, false);

            // aktivní subjekt se mohl změnit – předá se kopie jeho uloženého nastavení
            ReloadRequested?.Invoke(m_appContext.PreferencesStore.Current.Copy());
        }

        private void SelectReceiptPath()
        {
            // The dialog opens at the current receipt folder. A null or empty result is treated as
            // cancel.
            string selected = m_appContext.DialogService.SelectFolder("Vyberte složku, kam se budou ukládat vytvoření účtenky", Preferences.SaveReceiptPath);
            if (!string.IsNullOrEmpty(selected))
            {
                Preferences.SaveReceiptPath = selected;
            }
        }

        private void SelectDbItemsPath()
        {
            // The starting file is DbFileName resolved against the active subject's directory; the
            // selected path is stored as returned by the dialog.
            string selected = m_appContext.DialogService.SelectFile(
                "Soubory CSV (*.csv)|*.csv|Všechny soubory (*.*)|*.*",
                AppPaths.ResolveDataFile(Preferences.DbFileName, m_appContext.SubjectManager.ActiveContext.Directory));
            if (!string.IsNullOrEmpty(selected))
            {
                Preferences.DbFileName = selected;
            }
        }

        private void SelectPrintFont()
        {
            // A null selection means cancel; otherwise the name and size are written separately,
            // and each write refreshes PrintFontDisplayName.
            FontSelection result = m_appContext.DialogService.SelectFont(Preferences.PrintFontName, Preferences.PrintFontSize);
            if (result != null)
            {
                Preferences.PrintFontName = result.Name;
                Preferences.PrintFontSize = result.Size;
            }
        }

        #region Save

        /// <summary>
        /// Compares the edited object with the stored one by content. Restoring the original
        /// protected key string is what keeps a retyped original key from showing up here as a
        /// change.
        /// </summary>
        public bool HasUnsavedChanges => !Preferences.ContentEquals(m_appContext.PreferencesStore.Current);

        private void Save()
        {
            if (TrySave())
            {
                CloseRequested?.Invoke(true);
            }
        }

        /// <summary>
        /// The order matters: validation and the key-change question both run before the store is
        /// touched, so either one can stop the save without writing anything.
        /// </summary>
        private bool TrySave()
        {
            if (!ValidatePreferences(Preferences))
            {
                return false;
            }

            // změna přístupového klíče prireTra: neodeslané účtenky se odešlou s novým klíčem, nebo se vyřadí z odesílání
            if (!ConfirmPrireTraApiKeyChange())
            {
                return false;
            }

            // The store takes the edited Preferences as its current value, and Save then writes it
            // out.
            m_appContext.PreferencesStore.Replace(Preferences);
            m_appContext.PreferencesStore.Save();
            return true;
        }

        /// <summary>
        /// Writes the window position and size straight into the app settings and saves them,
        /// independent of whether the preferences themselves are saved.
        /// </summary>
        public void SaveWindowPlacement(int left, int top, int width, int height)
        {
            m_appContext.AppSettingsStore.Current.PreferenceWindow = new WindowPlacement(left, top, width, height, false);
            m_appContext.AppSettingsStore.Save();
        }

        /// <summary>
        /// A payment-method error blocks the save outright. Every other error and warning is
        /// collected and shown together, and the user can still choose to save with OK.
        /// </summary>
        private bool ValidatePreferences(Preferences preferences)
        {
            // aspoň jeden způsob platby je povinný
            string paymentMethodsError = PreferenceValidator.PaymentMethods(preferences);
            if (paymentMethodsError != null)
            {
                m_appContext.DialogService.ShowError(paymentMethodsError + Environment.NewLine + Environment.NewLine
                    + "Nastavení nelze uložit – upravte ho na záložce Způsob platby.", "Uložení nastavení");
                return false;
            }

            // výchozí způsob platby podle povolených způsobů
            PaymentMethod? valid = PaymentMethodInfo.GetDefault(preferences);
            if (valid.HasValue)
            {
                preferences.DefaultPaymentMethod = valid.Value;
            }

            List<string> validationErrors = new List<string>();
            string validationError = PreferenceValidator.TaxIdNumber(preferences.TaxIdNumber);
            AddToValidationErrors(validationError, validationErrors);
            // The EET business-id warning goes into the same list as the errors, so it also leads
            // to the confirmation dialog.
            validationError = PreferenceValidator.BusinessId(preferences.BusinessId, preferences.IsEetEnabled)
                              ?? PreferenceValidator.EetBusinessIdWarning(preferences.BusinessId, preferences.IsEetEnabled); // prázdné + EET → jen dotaz
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.CashRegisterId(preferences.CashRegisterId, preferences.IsEetEnabled);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.RevenueNumber(preferences.DisplayReceiptNumber);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.Swift(preferences.QrCodeSwift, preferences.IsQrCodePaymentEnabled);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.Iban(preferences.QrCodeIban, preferences.IsQrCodePaymentEnabled);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.SpecificSymbol(preferences.QrCodeSpecificSymbol, preferences.IsQrCodePaymentEnabled);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.Eic(preferences.Eic, preferences.IsEetEnabled);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.DelegatingEic(preferences.EetDelegatingEic)
                              ?? PreferenceValidator.DelegatingEicWarning(preferences.EetDelegatingEic, preferences.Eic);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.EetOverdueDays(preferences.EetOverdueDays);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.PrireTraApiKey(preferences.PrireTraApiKey, preferences.IsPrireTraEnabled);
            AddToValidationErrors(validationError, validationErrors);
            validationError = PreferenceValidator.PrireTraOverdueDays(preferences.PrireTraOverdueDays);
            AddToValidationErrors(validationError, validationErrors);
            // Compares the receipt folder with the folders of every other subject and reports a
            // folder they share.
            validationError = PreferenceValidator.SharedArchivePath(preferences.SaveReceiptPath, GetOtherSubjectArchivePaths());
            AddToValidationErrors(validationError, validationErrors);

            if (validationErrors.Count == 0)
            {
                return true;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Při kontrole nastavení aplikace byly nalezeny tyto chyby:");
            foreach (string message in validationErrors.Where(error => !string.IsNullOrEmpty(error)))
            {
                sb.AppendLine(message);
            }
            sb.AppendLine().AppendLine("Chcete pokračovat v ukládání nastavení (Ok), nebo se vrátit do nastavení (Storno)");

            // A true answer from Confirm lets TrySave continue despite the listed errors.
            return m_appContext.DialogService.Confirm(sb.ToString(), "Uložení nastavení");
        }

        /// <summary>
        /// Builds subject name and receipt folder pairs for every subject except the active one.
        /// The query is lazy and reads each subject's stored preferences only when the validator
        /// enumerates it.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetOtherSubjectArchivePaths()
        {
            ISubjectManager manager = m_appContext.SubjectManager;
            return manager.Subjects
                .Where(s => s.Id != manager.ActiveSubjectId)
                .Select(s => new KeyValuePair<string, string>(s.Name, manager.GetContext(s.Id).PreferencesStore.Current.SaveReceiptPath));
        }

        /// <summary>
        /// Null and empty messages are skipped, so an empty list means everything passed.
        /// </summary>
        private static void AddToValidationErrors(string validationError, List<string> validationErrors)
        {
            if (!string.IsNullOrEmpty(validationError))
            {
                validationErrors.Add(validationError);
            }
        }
        #endregion Save
    }
}
