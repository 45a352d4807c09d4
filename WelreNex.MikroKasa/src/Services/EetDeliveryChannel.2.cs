/*
 * Turns an issued receipt and the subject's EET preferences into EetDeliveryData for the sender,
 * and makes sure each record ends up with a signing certificate thumbprint. Values given in the
 * issue options win over preferences. The certificate comes from EetCertificateResolver; when it
 * finds none, the operator picks one in a dialog loop that rejects unusable certificates and may
 * offer to save the choice to the subject's preferences. Records queued without data are filled
 * later by EnsureData from the journal receipt. Once a certificate is settled, MarkReady moves
 * records from Error back to Ready. GetActions offers the same certificate choice as a manual
 * action over selected records.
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
    /// <summary>
    /// Doručovací cesta elektronické evidence tržeb (EET). Údaje pro podání tržby
    /// (<see cref="EetDeliveryData"/>) se odvozují z účtenky a z nastavení EET; certifikát pro podpis
    /// se hledá v úložišti certifikátů Windows, a nenajde-li se, vybere jej obsluha.
    /// </summary>
    public sealed class EetDeliveryChannel : DeliveryChannel
    {
        /// <summary>
        /// Title used for every dialog, confirmation and warning this class shows.
        /// </summary>
        private const string DIALOG_CAPTION = "Certifikát pro EET";

        /// <summary>
        /// Pomocný text přidaný k hlášce o nenalezeném certifikátu v přenosné verzi.
        /// </summary>
        public const string PORTABLE_CERTIFICATE_HINT = "Přenosná verze: certifikát je potřeba naimportovat do Windows i na tomto počítači.";

        #region Atributy

        /// <summary>
        /// Shows the certificate picker, warnings and the save confirmation; it is required, so the
        /// constructor rejects null.
        /// </summary>
        private readonly IDialogService m_dialogService;
        /// <summary>
        /// Finds and checks certificates by thumbprint; when none is injected, a resolver built
        /// with two null arguments is used.
        /// </summary>
        private readonly EetCertificateResolver m_certificateResolver;

        /// <summary>Text přičítaný k hlášce o nenalezeném certifikátu; <c>null</c> mimo přenosnou verzi.</summary>
        private readonly string m_certificateNotFoundHint;

        #endregion

        /// <summary>
        /// Passes the base class a predicate that reads IsEetEnabled and the static configuration
        /// factory; that factory cannot see instance state such as the portable hint, which
        /// CreateConfiguration adds afterwards.
        /// </summary>
        public EetDeliveryChannel(IReceiptSender sender,
                                  IDialogService dialogService,
                                  EetCertificateResolver certificateResolver = null,
                                  bool isPortable = false)
            : base(sender,
                   preferences => preferences.IsEetEnabled,
                   CreateEetConfiguration)
        {
            m_dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            m_certificateResolver = certificateResolver ?? new EetCertificateResolver(null, null);
            m_certificateNotFoundHint = isPortable ? PORTABLE_CERTIFICATE_HINT : null;
        }

        /// <summary>Je-li program přenosný (<see cref="PORTABLE_CERTIFICATE_HINT"/>), přičte k hlášce nápovědu.</summary>
        private string WithHint(string problem)
        {
            // Outside the portable build the problem text is returned unchanged, null included.
            if (m_certificateNotFoundHint == null)
                return problem;

            // Example: problem "No certificate." becomes "No certificate. " followed by the hint,
            // while a null or empty problem yields the hint alone.
            return string.IsNullOrEmpty(problem) ? m_certificateNotFoundHint : problem + " " + m_certificateNotFoundHint;
        }

        /// <summary>Konfigurace k použití; ze subjektu účtenky se doplní při odesílání (<see cref="CreateConfiguration"/>).</summary>
        private static SenderConfiguration CreateEetConfiguration(Preferences preferences)
        {
            // Only the stored thumbprint is set here, and a blank or whitespace thumbprint becomes
            // null.
            return new EetSenderConfiguration
            {
                CertificateThumbprint = NullIfEmpty(preferences.EetCertificateThumbprint)
            };
        }

        public override SenderConfiguration CreateConfiguration(SubjectContext subject)
        {
            if (subject == null)
                throw new ArgumentNullException(nameof(subject));

            // The cast holds because CreateEetConfiguration always builds an
            // EetSenderConfiguration; the log file is placed in the subject's directory as
            // eet.log.
            var configuration = (EetSenderConfiguration) CreateEetConfiguration(subject.PreferencesStore.Current);
            configuration.LogFilePath = Path.Combine(subject.Directory, "eet.log");
            configuration.CertificateNotFoundHint = m_certificateNotFoundHint;
            return configuration;
        }

        public override TimeSpan? GetOverdueAge(Preferences preferences)
        {
            // There is no overdue age while EET is switched off.
            if (!preferences.IsEetEnabled)
                return null;
            // The age is at least one day: EetOverdueDays of 0 or -5 gives one day, and 3 gives
            // three days.
            return TimeSpan.FromDays(Math.Max(1, preferences.EetOverdueDays));
        }

        #region Tvorba a doplňování údajů tržby

        /// <summary>
        /// Sestaví údaje tržby z účtenky, doplní nastavení EET (prostředí, EIC, identifikace zařízení,
        /// certifikát) a případné upřesnění z voleb vystavení.
        /// </summary>
        public override DeliveryData CreateDeliveryData(ReceiptIssueContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var preferences = context.Preferences;
            // A missing input, or an input of another type, becomes an empty EetDeliveryInput, so
            // every field below falls back to preferences.
            var input = context.Options.GetDeliveryInput(DeliveryTarget.Eet) as EetDeliveryInput
                        ?? new EetDeliveryInput();

            var receipt = context.Receipt;
            // Each optional field prefers the issue input, then preferences. Text values pass
            // through NullIfEmpty, so a blank EIC in the input still falls back to the stored one.
            // IsMultipleTaxpayers stays null unless the input sets it or the preference is true,
            // so an input of false overrides a stored true.
            var data = new EetDeliveryData
            {
                Environment = input.Environment ?? preferences.EetEnvironment,
                IsVerification = input.IsVerification ?? preferences.IsEetVerification,
                Eic = NullIfEmpty(input.Eic) ?? NullIfEmpty(preferences.Eic),
                DelegatingEic = NullIfEmpty(input.DelegatingEic) ?? NullIfEmpty(preferences.EetDelegatingEic),
                IsMultipleTaxpayers = input.IsMultipleTaxpayers ?? (preferences.IsEetMultipleTaxpayers ? true : (bool?) null),
                UnitId = NullIfEmpty(input.UnitId) ?? NullIfEmpty(preferences.BusinessId),
                CashRegisterId = NullIfEmpty(input.CashRegisterId) ?? NullIfEmpty(preferences.CashRegisterId),
                SerialNumber = receipt.Number,
                RevenueTime = EetTime.FromLocal(receipt.IssuedAt),
                TotalAmount = receipt.Totals.TotalAmount,
                AmountForLaterDrawing = input.AmountForLaterDrawing,
                LaterDrawingAmount = input.LaterDrawingAmount
            };

            // Candidates are passed in order: the thumbprint from the input, then the stored
            // thumbprint, then the EIC just derived.
            var resolution = m_certificateResolver.Resolve(input.CertificateThumbprint,
                                                           preferences.EetCertificateThumbprint,
                                                           data.Eic);
            if (resolution.IsFound)
            {
                // The thumbprint is read from the found certificate, not copied from either
                // requested string.
                data.CertificateThumbprint = resolution.Certificate.Thumbprint;
                return data;
            }

            // The hint is appended before the text is used both in the dialog prompt and, on
            // cancel, in the exception message.
            var problem = WithHint(resolution.Problem);
            var thumbprint = SelectCertificate(context.Subject, data.Eic, problem);
            // Cancelling the dialog stops issuing delivery data with an exception that carries the
            // assembled data.
            if (thumbprint == null)
                throw new DeliveryActionRequiredException(
                    "Nebyl vybrán certifikát pro podpis EET. " + problem, data);

            data.CertificateThumbprint = thumbprint;
            return data;
        }

        /// <summary>
        /// Před odesláním vybraných účtenek doplní chybějící údaje a certifikáty. Co nevyřeší nastavení,
        /// vybere obsluha jedním výběrem pro všechny zbývající účtenky; zruší-li výběr, zůstanou účtenky beze změny.
        /// </summary>
        public override void PrepareForUserSend(SubjectContext subject, IList<DeliveryRecord> records)
        {
            // Nothing is done without a subject or with an empty selection.
            if (subject == null || records == null || records.Count == 0)
                return;

            var preferences = subject.PreferencesStore.Current;

            // Records whose certificate cannot be resolved are collected, so the operator is asked
            // only once for all of them.
            var unresolved = new List<DeliveryRecord>();
            string problem = null;
            foreach (var record in records)
            {
                // Records whose receipt is no longer in the journal get no data and are skipped.
                var data = EnsureData(subject, record);
                if (data == null)
                    continue;

                // The record's own thumbprint is tried first, then the stored one, then the
                // record's EIC.
                var resolution = m_certificateResolver.Resolve(data.CertificateThumbprint,
                                                               preferences.EetCertificateThumbprint,
                                                               data.Eic);
                if (resolution.IsFound)
                {
                    data.CertificateThumbprint = resolution.Certificate.Thumbprint;
                    MarkReady(record);
                }
                else
                {
                    unresolved.Add(record);
                    // Only the first failure's problem text is shown, with the portable hint
                    // added.
                    if (problem == null)
                        problem = WithHint(resolution.Problem);
                }
            }

            if (unresolved.Count == 0)
                return;

            // The prompt shows the EIC of the first unresolved record, even if other records carry
            // a different one.
            var eic = ((EetDeliveryData) unresolved[0].Data).Eic;
            var thumbprint = SelectCertificate(subject, eic, problem);
            // On cancel the unresolved records keep their status and get no thumbprint, while data
            // created by EnsureData stays attached.
            if (thumbprint == null)
                return;

            // The single chosen thumbprint is applied to every unresolved record.
            foreach (var record in unresolved)
            {
                ((EetDeliveryData) record.Data).CertificateThumbprint = thumbprint;
                MarkReady(record);
            }
        }

        public override string Describe(DeliveryRecord record)
        {
            // Records without EET data yet get a fixed note instead of details.
            if (!(record?.Data is EetDeliveryData data))
                return "Údaje tržby EET chybí – doplní se při odeslání (Odeslat vybrané).";

            // Any environment other than Playground is described as production. The parts are
            // joined one per line: environment, then verification mode and EIC when present, then
            // certificate, then last error and warnings when present.
            var parts = new List<string>
            {
                data.Environment == EetEnvironment.Playground ? "Playground (testovací)" : "Produkční prostředí"
            };

            if (data.IsVerification)
                parts.Add("ověřovací režim (tržba se neeviduje)");
            if (!string.IsNullOrEmpty(data.Eic))
                parts.Add("EIC " + data.Eic);
            parts.Add(DescribeCertificate(data.CertificateThumbprint));

            // With an error code the line shows the code in parentheses before the text; with only
            // a text, just the text is shown.
            if (data.ErrorCode.HasValue || !string.IsNullOrEmpty(data.ErrorText))
                parts.Add(data.ErrorCode.HasValue
                    ? $"poslední chyba (kód {data.ErrorCode}): {data.ErrorText}"
                    : "poslední chyba: " + data.ErrorText);

            if (data.Warnings != null && data.Warnings.Count > 0)
                parts.Add("varování: " + string.Join("; ", data.Warnings.Select(warning => warning.ToString())));

            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Akce u EET: změna certifikátu pro podpis vybraných účtenek.
        /// </summary>
        public override IReadOnlyList<DeliveryChannelAction> GetActions()
        {
            // Returns one action, bound to ChangeCertificate.
            return new[]
            {
                new DeliveryChannelAction(
                    "Změnit certifikát",
                    ChangeCertificate,
                    "Vybrat certifikát pro podpis vybraných účtenek EET (a případně ho uložit do nastavení subjektu)")
            };
        }

        /// <summary>
        /// Vybere (a případně uloží do nastavení subjektu) certifikát pro všechny vybrané účtenky.
        /// </summary>
        private void ChangeCertificate(SubjectContext subject, IList<DeliveryRecord> records)
        {
            // EnsureData creates missing data first, so records that have a journal receipt but no
            // data yet can also receive the new certificate.
            var datas = records.Select(record => EnsureData(subject, record))
                               .Where(data => data != null)
                               .ToList();
            if (datas.Count == 0)
                return;

            // The first record's EIC is shown in the prompt, and no problem text is passed because
            // this is a manual change.
            var thumbprint = SelectCertificate(subject, datas[0].Eic, null);
            if (thumbprint == null)
                return;

            // Every record now holding EET data gets the thumbprint, but only records in Error go
            // back to Ready; all other statuses stay as they are.
            foreach (var record in records.Where(record => record.Data is EetDeliveryData))
            {
                ((EetDeliveryData) record.Data).CertificateThumbprint = thumbprint;
                if (record.Status == DeliveryStatus.Error)
                    MarkReady(record);
            }
        }

        /// <summary>
        /// Nechá obsluhu vybrat certifikát v dialogu, dokud nevybere použitelný nebo výběr nezruší,
        /// a nabídne jeho uložení do nastavení subjektu.
        /// </summary>
        /// <param name="problem">Popis potíže s certifikátem z nastavení; připojí se k textu výzvy.</param>
        /// <returns>Thumbprint vybraného certifikátu; <c>null</c> při zrušení.</returns>
        private string SelectCertificate(SubjectContext subject, string eic, string problem)
        {
            string subjectName = subject.Name;
            // Without an EIC the sentence ends after the subject name; a problem text, when given,
            // goes on a new line.
            string intro = "Vyberte certifikát pro podpis účtenek EET subjektu „" + subjectName + "“"
                         + (string.IsNullOrEmpty(eic) ? "." : " (EIC " + eic + ").") + (string.IsNullOrEmpty(problem) ? "" : Environment.NewLine + problem);

            string thumbprint;
            X509Certificate2 certificate;
            // Loops until the operator picks a certificate that Check reports as usable;
            // cancelling returns null without touching preferences.
            while (true)
            {
                thumbprint = m_dialogService.SelectCertificate(DIALOG_CAPTION, intro);
                if (thumbprint == null)
                    return null;

                // Describe receives the state together with whatever certificate Check returned,
                // which may be null.
                var state = m_certificateResolver.Check(thumbprint, out certificate);
                if (EetCertificateResolver.IsUsable(state))
                    break;

                m_dialogService.ShowWarning(
                    "Vybraný certifikát nelze použít – " + EetCertificateResolver.Describe(state, certificate) + " Vyberte jiný certifikát.",
                    DIALOG_CAPTION);
            }

            // The thumbprint read from the certificate replaces the string returned by the dialog,
            // so the records and preferences get the value from the same source.
            thumbprint = certificate.Thumbprint;
            OfferSaveToPreferences(subject, thumbprint, certificate);
            return thumbprint;
        }

        /// <summary>
        /// Nabídne uložení vybraného certifikátu do nastavení subjektu, liší-li se od uloženého.
        /// </summary>
        private void OfferSaveToPreferences(SubjectContext subject, string thumbprint, X509Certificate2 certificate)
        {
            var preferences = subject.PreferencesStore.Current;
            // The stored thumbprint is normalized and compared without regard to case, so no offer
            // is made when the choice already matches preferences.
            if (string.Equals(EetCertificateResolver.NormalizeThumbprint(preferences.EetCertificateThumbprint), thumbprint, StringComparison.OrdinalIgnoreCase))
                return;

            bool save = m_dialogService.Confirm(
                "Uložit certifikát „" + EetCertificateResolver.GetSubjectName(certificate) + "“ jako certifikát pro EET "
                + "subjektu „" + subject.Name + "“?" + Environment.NewLine + Environment.NewLine
                + "Použije se pro další účtenky (OK), nebo jen pro tuto (Storno).",
                DIALOG_CAPTION);
            // Storno means the thumbprint is used only for the current records.
            if (!save)
                return;

            // The in-memory preference is set before saving, so it stays changed even when Save
            // fails. Only IO and access errors are caught and shown as a warning; any other
            // exception propagates.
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

        /// <summary>Doplní schránce fronty údaje pro EET (podle účtenky v deníku a nastavení subjektu).</summary>
        /// <returns>Údaje tržby účtenky; <c>null</c>, chybí-li účtenka v deníku.</returns>
        private static EetDeliveryData EnsureData(SubjectContext subject, DeliveryRecord record)
        {
            // Existing data is returned as it is, so repeated calls keep earlier changes such as a
            // chosen thumbprint.
            if (record.Data is EetDeliveryData data)
                return data;

            var receipt = subject.Journal.GetReceipt(record.ReceiptId);
            if (receipt == null)
                return null;

            var preferences = subject.PreferencesStore.Current;
            // Built like CreateDeliveryData but without issue input: the receipt's own subject
            // values come first, then preferences. No thumbprint is set, which leaves the choice
            // to the resolver.
            data = new EetDeliveryData
            {
                Environment = preferences.EetEnvironment,
                IsVerification = preferences.IsEetVerification,
                Eic = NullIfEmpty(receipt.Subject?.Eic) ?? NullIfEmpty(preferences.Eic),
                DelegatingEic = NullIfEmpty(preferences.EetDelegatingEic),
                IsMultipleTaxpayers = preferences.IsEetMultipleTaxpayers ? true : (bool?) null,
                UnitId = NullIfEmpty(receipt.Subject?.BusinessId) ?? NullIfEmpty(preferences.BusinessId),
                CashRegisterId = NullIfEmpty(receipt.Subject?.CashRegisterId) ?? NullIfEmpty(preferences.CashRegisterId),
                SerialNumber = receipt.Number,
                RevenueTime = EetTime.FromLocal(receipt.IssuedAt),
                TotalAmount = receipt.TotalAmount
            };

            // Stored on the record, so later calls reuse it instead of rebuilding it.
            record.Data = data;
            return data;
        }

        private string DescribeCertificate(string thumbprint)
        {
            // An empty thumbprint means the certificate is resolved from preferences or the EIC
            // when sending.
            if (string.IsNullOrEmpty(thumbprint))
                return "certifikát: podle nastavení subjektu nebo EIC";

            var state = m_certificateResolver.Check(thumbprint, out var certificate);
            // When the certificate is found, its subject name leads; otherwise the raw thumbprint
            // is shown.
            if (certificate != null)
                return "certifikát: " + EetCertificateResolver.GetSubjectName(certificate) + " – " + EetCertificateResolver.Describe(state, certificate);

            return "certifikát " + thumbprint + ": " + EetCertificateResolver.Describe(state, null);
        }

        #endregion

        #region Pomocné metody

        /// <summary>Schránku s chybou vrátí do stavu připravené k odeslání.</summary>
        private static void MarkReady(DeliveryRecord record)
        {
            // Only Error is reset, which also clears the last error; Ready and all other statuses
            // are left unchanged.
            if (record.Status != DeliveryStatus.Error)
                return;

            record.Status = DeliveryStatus.Ready;
            record.LastError = null;
        }

        private static string NullIfEmpty(string value)
        {
            // Example: "  ab  " becomes "ab", and null, empty or whitespace-only text becomes
            // null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        #endregion
    }

    /// <summary>
    /// Upřesnění údajů tržby pro elektronickou evidenci zaslané s účtenkou (<see cref="IssueOptions.DeliveryInputs"/>).
    /// Nevyplněné hodnoty se doplní z účtenky a z nastavení evidence tržeb (<see cref="Preferences"/>).
    /// </summary>
    public sealed class EetDeliveryInput
    {
        /// <summary>EIC subjektu; <c>null</c> = podle nastavení.</summary>
        public string Eic { get; set; }

        /// <summary>Označení provozovny; <c>null</c> = podle nastavení.</summary>
        public string UnitId { get; set; }

        /// <summary>Označení pokladního zařízení; <c>null</c> = podle nastavení.</summary>
        public string CashRegisterId { get; set; }

        /// <summary>
        /// Thumbprint certifikátu z úložiště certifikátů Windows; má přednost před certifikátem z nastavení.
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>Prostředí EET; <c>null</c> = podle nastavení.</summary>
        public EetEnvironment? Environment { get; set; }

        /// <summary>Ověřovací režim; <c>null</c> = podle nastavení.</summary>
        public bool? IsVerification { get; set; }

        /// <summary>EIC pověřujícího subjektu; <c>null</c> = podle nastavení.</summary>
        public string DelegatingEic { get; set; }

        /// <summary>Pokladní zařízení pro více daňových subjektů; <c>null</c> = podle nastavení.</summary>
        public bool? IsMultipleTaxpayers { get; set; }

        public decimal? AmountForLaterDrawing { get; set; }

        public decimal? LaterDrawingAmount { get; set; }
    }
}
