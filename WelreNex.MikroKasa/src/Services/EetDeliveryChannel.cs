/*
 * Builds the EET payload for a receipt and picks the signing certificate for it. Values given for
 * one issue in EetDeliveryInput take priority, and the subject's Preferences fill in the rest. The
 * certificate thumbprint goes to EetCertificateResolver first, and the user is asked through
 * IDialogService only when that fails. PrepareForUserSend and the "Změnit certifikát" action do
 * the same for stored DeliveryRecords: EnsureData fills in any missing EET data from the journal,
 * and MarkReady moves ActionRequired records to Pending. SelectCertificate keeps prompting until
 * it gets a usable certificate or the user cancels, then offers to save that certificate to the
 * subject's preferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Eet;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>Odesílací kanál pro EET: sestavuje údaje tržby, vybírá certifikát pro podpis (z nastavení subjektu, podle EIC nebo dotazem uživatele) a určuje lhůtu pro odeslání.</summary>
    public sealed class EetDeliveryChannel : DeliveryChannel
    {
        /// <summary>
        /// The base class gets the sender, a predicate that enables the channel only when
        /// IsEetEnabled is set, and the static configuration factory. A dialog service is required
        /// because certificate prompts depend on it. The resolver defaults to a new instance, and
        /// the portable hint is set only when isPortable is true.
        /// </summary>
        public EetDeliveryChannel(IReceiptSender sender, IDialogService dialogService, EetCertificateResolver certificateResolver = null, bool isPortable = false)
            : base(sender, p => p.IsEetEnabled, CreateEetConfiguration)
        {
            if (dialogService == null) throw new ArgumentNullException("dialogService");
            m_dialogService = dialogService;
            m_certificateResolver = certificateResolver ?? new EetCertificateResolver();
            m_certificateNotFoundHint = (isPortable ? PORTABLE_CERTIFICATE_HINT : null);
        }

        /// <summary>
        /// With no hint, the problem text is returned as is. With a hint, an empty or null problem
        /// becomes the hint alone; otherwise the result is the problem, a space and the hint, for
        /// example "X." plus the portable hint.
        /// </summary>
        private string WithHint(string problem)
        {
            if (m_certificateNotFoundHint == null) return problem;
            return String.IsNullOrEmpty(problem) ? m_certificateNotFoundHint : problem + " " + m_certificateNotFoundHint;
        }

        /// <summary>
        /// It is static so that it can be passed to the base constructor. A blank or
        /// whitespace-only thumbprint becomes null, and any other value is trimmed.
        /// </summary>
        private static SenderConfiguration CreateEetConfiguration(Preferences preferences)
        {
            return new EetSenderConfiguration { CertificateThumbprint = NullIfEmpty(preferences.EetCertificateThumbprint) };
        }

        /// <summary>Konfigurace odesílání pro subjekt včetně cesty k logu a nápovědy pro nenalezený certifikát.</summary>
        public override SenderConfiguration CreateConfiguration(SubjectContext subject)
        {
            if (subject == null) throw new ArgumentNullException("subject");
            // The cast holds because CreateEetConfiguration always returns an
            // EetSenderConfiguration.
            EetSenderConfiguration config = (EetSenderConfiguration)CreateEetConfiguration(subject.PreferencesStore.Current);
            config.LogFilePath = Path.Combine(subject.Directory, EetFileLogger.FILE_NAME);
            config.CertificateNotFoundHint = m_certificateNotFoundHint;
            return config;
        }

        public override TimeSpan? GetOverdueAge(Preferences preferences)
        {
            // The day count is clamped to at least one: EetOverdueDays of 0 or -3 gives 1 day, and
            // 5 gives 5 days. Null means no overdue age because EET is disabled.
            return (preferences.IsEetEnabled ? (TimeSpan?)TimeSpan.FromDays(Math.Max(1, preferences.EetOverdueDays)) : null);
        }

        public override DeliveryData CreateDeliveryData(ReceiptIssueContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            Preferences preferences = context.Preferences;
            // A missing input, or one of another type, is replaced by an empty input, so every
            // field falls back to the preferences.
            EetDeliveryInput input = (context.Options.GetDeliveryInput(DeliveryTarget.Eet) as EetDeliveryInput) ?? new EetDeliveryInput();
            Receipt receipt = context.Receipt;

            // Each value from the input wins over the preference. Strings go through NullIfEmpty,
            // so a blank input like "  " falls back to the preference instead of overriding it.
            // For IsMultipleTaxpayers, the result is the input value, else true when the
            // preference is set, else null rather than false.
            EetDeliveryData data = new EetDeliveryData
            {
                Environment = input.Environment ?? preferences.EetEnvironment,
                IsVerification = input.IsVerification ?? preferences.IsEetVerification,
                Eic = NullIfEmpty(input.Eic) ?? NullIfEmpty(preferences.Eic),
                DelegatingEic = NullIfEmpty(input.DelegatingEic) ?? NullIfEmpty(preferences.EetDelegatingEic),
                UnitId = NullIfEmpty(input.UnitId) ?? NullIfEmpty(preferences.BusinessId),
                CashRegisterId = NullIfEmpty(input.CashRegisterId) ?? NullIfEmpty(preferences.CashRegisterId),
                SerialNumber = receipt.Number,
                RevenueTime = EetTime.FromLocal(receipt.IssuedAt),
                TotalAmount = receipt.Totals.TotalAmount,
                AmountForLaterDrawing = input.AmountForLaterDrawing,
                LaterDrawingAmount = input.LaterDrawingAmount,
                IsMultipleTaxpayers = input.IsMultipleTaxpayers ?? (preferences.IsEetMultipleTaxpayers ? (bool?)true : null)
            };

            // The resolver gets three candidates: the thumbprint from the input, the thumbprint
            // stored in preferences, and the EIC just merged into data.
            EetCertificateResolution resolution = m_certificateResolver.Resolve(input.CertificateThumbprint, preferences.EetCertificateThumbprint, data.Eic);
            if (resolution.IsFound)
            {
                // The stored thumbprint is taken from the resolved certificate, not copied from
                // the input.
                data.CertificateThumbprint = resolution.Certificate.Thumbprint;
                return data;
            }

            // This text, including the portable hint, is shown in the prompt and reused in the
            // exception message.
            string uiProblem = WithHint(resolution.Problem);
            string thumbprint = SelectCertificate(context.Subject, data.Eic, uiProblem);
            // If the user cancels, the exception carries the data already built along with the
            // reason.
            if (thumbprint == null)
                throw new DeliveryActionRequiredException("Nebyl vybrán certifikát pro podpis EET. " + uiProblem, data);
            data.CertificateThumbprint = thumbprint;
            return data;
        }

        public override void PrepareForUserSend(SubjectContext subject, IList<DeliveryRecord> records)
        {
            // A null subject, a null list or an empty list means there is nothing to prepare.
            if (subject == null || records == null || records.Count == 0) return;
            Preferences preferences = subject.PreferencesStore.Current;
            List<DeliveryRecord> unresolved = new List<DeliveryRecord>();
            string eic = null;
            string problem = null;

            foreach (DeliveryRecord record in records)
            {
                // Records without EET data get it built from the journal. A record whose receipt
                // is not in the journal yields null and is skipped.
                EetDeliveryData data = EnsureData(subject, record);
                if (data == null) continue;
                // The record's own stored thumbprint, perhaps set by an earlier send or action, is
                // passed as the first candidate.
                EetCertificateResolution resolution = m_certificateResolver.Resolve(data.CertificateThumbprint, preferences.EetCertificateThumbprint, data.Eic);
                if (resolution.IsFound)
                {
                    data.CertificateThumbprint = resolution.Certificate.Thumbprint;
                    MarkReady(record);
                }
                else
                {
                    unresolved.Add(record);
                    // Only the first failure's problem text is kept for the single prompt.
                    if (problem == null) problem = WithHint(resolution.Problem);
                }
            }

            if (unresolved.Count == 0) return;
            // The prompt uses the first unresolved record's EIC. The cast holds because only
            // records that EnsureData returned non-null data for are added to the list, and
            // EnsureData attaches that data to the record.
            eic = ((EetDeliveryData)unresolved[0].Data).Eic;
            // One dialog covers every unresolved record, and the chosen thumbprint is applied to
            // all of them even if their EICs differ.
            string thumbprint = SelectCertificate(subject, eic, problem);
            // On cancel, the unresolved records keep their current status and thumbprint.
            if (thumbprint == null) return;
            foreach (DeliveryRecord record in unresolved)
            {
                ((EetDeliveryData)record.Data).CertificateThumbprint = thumbprint;
                MarkReady(record);
            }
        }

        public override string Describe(DeliveryRecord record)
        {
            // A null record, or data that is not EET data, gets the placeholder text.
            EetDeliveryData data = record?.Data as EetDeliveryData;
            if (data == null) return "Údaje tržby EET chybí – doplní se při odeslání (Odeslat vybrané).";

            // The lines are joined by newlines. The environment line always comes first and the
            // certificate line is always present.
            List<string> parts = new List<string>
            {
                (data.Environment == EetEnvironment.Playground ? "Playground (testovací)" : "Produkční prostředí")
            };
            if (data.IsVerification) parts.Add("ověřovací režim (tržba se neeviduje)");
            if (!String.IsNullOrEmpty(data.Eic)) parts.Add("EIC " + data.Eic);
            parts.Add(DescribeCertificate(data.CertificateThumbprint));
            // The error line appears when there is a code or non-empty text; the format that
            // includes the code is used only when the code is not null.
            if (data.ErrorCode != null || !String.IsNullOrEmpty(data.ErrorText))
                parts.Add(data.ErrorCode != null ? String.Format("poslední chyba (kód {0}): {1}", data.ErrorCode, data.ErrorText) : "poslední chyba: " + data.ErrorText);
            if (data.Warnings != null && data.Warnings.Count > 0)
                parts.Add("varování: " + String.Join("; ", data.Warnings.Select(warning => warning.ToString())));

            return String.Join(Environment.NewLine, parts);
        }

        public override IReadOnlyList<DeliveryChannelAction> GetActions()
        {
            return new[]
            {
                new DeliveryChannelAction("Změnit certifikát", ChangeCertificate, "Vybrat certifikát pro podpis vybraných účtenek EET (a případně ho uložit do nastavení subjektu)")
            };
        }

        private void ChangeCertificate(SubjectContext subject, IList<DeliveryRecord> records)
        {
            // EnsureData may attach new data to records here even if the user then cancels the
            // dialog.
            List<EetDeliveryData> datas = records
                .Select(record => EnsureData(subject, record))
                .Where(data => data != null)
                .ToList();
            if (datas.Count == 0) return;

            // The certificate is applied to every EET record selected, not only ActionRequired ones; only
            // ActionRequired records become Pending.
            string thumbprint = SelectCertificate(subject, datas[0].Eic, null);
            if (thumbprint == null) return;
            // The records are filtered by data type after EnsureData, so records whose receipt was
            // not found are skipped.
            foreach (DeliveryRecord record in records.Where(record => record.Data is EetDeliveryData))
            {
                ((EetDeliveryData)record.Data).CertificateThumbprint = thumbprint;
                if (record.Status == DeliveryStatus.ActionRequired) MarkReady(record);
            }
        }

        /// <summary>Opakovaně nabízí výběr certifikátu, dokud uživatel nevybere použitelný nebo výběr nezruší; použitelný certifikát nabídne k uložení do nastavení subjektu.</summary>
        private string SelectCertificate(SubjectContext subject, string eic, string problem)
        {
            // The prompt contains the subject name, the EIC in brackets if it is non-empty, and
            // the problem on a new line if there is one.
            string subjectName = subject.Name;
            string prompt = "Vyberte certifikát pro podpis účtenek EET subjektu „" + subjectName + "“" +
                (String.IsNullOrEmpty(eic) ? "." : " (EIC " + eic + ").") +
                (String.IsNullOrEmpty(problem) ? "" : Environment.NewLine + problem);

            while (true)
            {
                // A null result from the dialog means the user cancelled, which ends the loop with
                // null.
                string thumbprint = m_dialogService.SelectCertificate(DIALOG_CAPTION, prompt);
                if (thumbprint == null) return null;
                X509Certificate2 selected;
                // Check returns the certificate state and gives back the certificate found for the
                // thumbprint, if any.
                EetCertificateState state = m_certificateResolver.Check(thumbprint, out selected);
                // An unusable certificate brings a warning describing its state and then loops
                // back, so the only ways out are cancel or a usable certificate.
                if (!EetCertificateResolver.IsUsable(state))
                {
                    m_dialogService.ShowWarning(
                        "Vybraný certifikát nelze použít – " + EetCertificateResolver.Describe(state, selected) + " Vyberte jiný certifikát.",
                        DIALOG_CAPTION);
                    continue;
                }
                // The dialog's value is replaced by the certificate's own Thumbprint, which
                // X509Certificate2 gives as uppercase hex. That form is what gets compared and
                // stored.
                thumbprint = selected.Thumbprint;
                OfferSaveToPreferences(subject, thumbprint, selected);
                return thumbprint;
            }
        }

        /// <summary>Nabídne uložení vybraného certifikátu do nastavení subjektu, pokud tam ještě není; bez potvrzení se použije jen pro aktuální odeslání.</summary>
        private void OfferSaveToPreferences(SubjectContext subject, string thumbprint, X509Certificate2 certificate)
        {
            Preferences preferences = subject.PreferencesStore.Current;
            // The stored value is normalized and compared case-insensitively with the new
            // thumbprint. If they match, no save prompt appears.
            bool isAlreadyStored = String.Equals(EetCertificateResolver.NormalizeThumbprint(preferences.EetCertificateThumbprint), thumbprint, StringComparison.OrdinalIgnoreCase);
            if (isAlreadyStored) return;

            bool save = m_dialogService.Confirm(
                "Uložit certifikát „" + EetCertificateResolver.GetSubjectName(certificate) + "“ jako certifikát pro EET subjektu „" + subject.Name + "“?" + Environment.NewLine + Environment.NewLine +
                "Použije se pro další účtenky (OK), nebo jen pro tuto (Storno).", DIALOG_CAPTION);
            // Declining keeps the certificate for the current send only and leaves the preferences
            // untouched.
            if (!save) return;

            // The property is set before Save. If Save throws IOException or
            // UnauthorizedAccessException, the user sees a warning but the value is already set on
            // this Preferences object. Other exceptions propagate.
            preferences.EetCertificateThumbprint = thumbprint;
            try
            {
                subject.PreferencesStore.Save();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                m_dialogService.ShowWarning("Certifikát se nepodařilo uložit do nastavení subjektu: " + ex.Message, DIALOG_CAPTION);
            }
        }

        /// <summary>Záznamu bez údajů EET je doplní podle účtenky v deníku a aktuálního nastavení subjektu.</summary>
        private static EetDeliveryData EnsureData(SubjectContext subject, DeliveryRecord record)
        {
            // Existing data is returned unchanged, so values from an earlier issue or send,
            // including the thumbprint, are kept.
            EetDeliveryData eetData = record.Data as EetDeliveryData;
            if (eetData != null) return eetData;

            // The receipt is looked up in the journal by ReceiptId. If it is not found, the result
            // is null and callers skip the record.
            ReceiptData receipt = subject.Journal.GetReceipt(record.ReceiptId);
            if (receipt == null) return null;
            Preferences preferences = subject.PreferencesStore.Current;
            // The receipt's own subject values for EIC, unit ID and cash register ID are preferred
            // over current preferences. Environment, verification, delegating EIC and multiple
            // taxpayers come from current preferences. No thumbprint is set, so resolution later
            // relies on the preference or the EIC.
            EetDeliveryData data = new EetDeliveryData
            {
                Environment = preferences.EetEnvironment,
                IsVerification = preferences.IsEetVerification,
                Eic = NullIfEmpty(receipt.Subject?.Eic) ?? NullIfEmpty(preferences.Eic),
                DelegatingEic = NullIfEmpty(preferences.EetDelegatingEic),
                IsMultipleTaxpayers = preferences.IsEetMultipleTaxpayers ? (bool?)true : null,
                UnitId = NullIfEmpty(receipt.Subject?.BusinessId) ?? NullIfEmpty(preferences.BusinessId),
                CashRegisterId = NullIfEmpty(receipt.Subject?.CashRegisterId) ?? NullIfEmpty(preferences.CashRegisterId),
                SerialNumber = receipt.Number,
                RevenueTime = EetTime.FromLocal(receipt.IssuedAt),
                TotalAmount = receipt.TotalAmount
            };
            // The data is stored on the record so that later calls and Describe reuse it instead
            // of rebuilding it.
            record.Data = data;
            return data;
        }

        private string DescribeCertificate(string thumbprint)
        {
            // An empty thumbprint means the certificate is chosen at send time.
            if (String.IsNullOrEmpty(thumbprint)) return "certifikát: podle nastavení subjektu nebo EIC";

            X509Certificate2 certificate;
            EetCertificateState state = m_certificateResolver.Check(thumbprint, out certificate);
            // When Check finds no certificate, the line shows the raw thumbprint; otherwise it
            // shows the certificate's subject name and state.
            return certificate == null
                ? "certifikát " + thumbprint + ": " + EetCertificateResolver.Describe(state, null)
                : "certifikát: " + EetCertificateResolver.GetSubjectName(certificate) + " – " + EetCertificateResolver.Describe(state, certificate);
        }

        private static void MarkReady(DeliveryRecord record)
        {
            // Only ActionRequired records move to Pending, and their last error is cleared.
            if (record.Status != DeliveryStatus.ActionRequired) return;
            record.Status = DeliveryStatus.Pending;
            record.LastError = null;
        }

        private static string NullIfEmpty(string value)
        {
            // A whitespace-only value becomes null and anything else is trimmed, so " abc "
            // becomes "abc".
            return String.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        public const string PORTABLE_CERTIFICATE_HINT = "Přenosná verze: certifikát je potřeba naimportovat do Windows i na tomto počítači.";

        private const string DIALOG_CAPTION = "Certifikát pro EET";
        private readonly IDialogService m_dialogService;
        private readonly EetCertificateResolver m_certificateResolver;
        private readonly string m_certificateNotFoundHint;
    }

    /// <summary>Údaje pro odeslání do EET zadané pro jedno vystavení; nevyplněné hodnoty se berou z nastavení subjektu.</summary>
    public sealed class EetDeliveryInput
    {
        public string Eic { get; set; }
        public string UnitId { get; set; }
        public string CashRegisterId { get; set; }

        public string CertificateThumbprint { get; set; }
        public EetEnvironment? Environment { get; set; }
        public bool? IsVerification { get; set; }
        public string DelegatingEic { get; set; }
        public bool? IsMultipleTaxpayers { get; set; }
        public decimal? AmountForLaterDrawing { get; set; }
        public decimal? LaterDrawingAmount { get; set; }
    }
}
