/*
 * Checks a command-line receipt request against a subject's preferences and turns it into
 * validated receipt items, EET delivery input and, when needed, a request to create a new subject.
 * Validate collects every problem into one error list instead of stopping at the first one, and it
 * only fills in the result values when that list stays empty. In silent mode with EET switched on,
 * the subject is looked up by Id, DIČ or EIC. If none matches, a deferred NewSubjectRequest is
 * returned instead of a subject id. NewSubjectRequest.ApplyTo later writes those EET values into
 * that subject's preferences, and ReceiptRequestValidation carries the outcome back to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine
{
    /// <summary>Why it exists: validates a complete command-line receipt request against the active subject before the UI opens.</summary>
    public static class ReceiptRequestValidator
    {
        public const string EET_ITEM_NAME = "Evidovaná tržba";
        public const string NEW_SUBJECT_NAME_PREFIX = "DIČ: ";

        /// <summary>How it works: validates every item against the subject's preferences and returns validated model values.</summary>
        public static ReceiptRequestValidation Validate(ReceiptRequestReadResult readResult, ISubjectManager subjectManager)
        {
            // The errors found while reading the request are passed on, so the final list holds
            // both reading and validation errors.
            if (readResult == null) throw new ArgumentNullException("readResult");
            return Validate(readResult.Request, subjectManager, readResult.Errors);
        }

        public static ReceiptRequestValidation Validate(ReceiptRequest request, ISubjectManager subjectManager, IEnumerable<string> previousErrors = null)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (subjectManager == null) throw new ArgumentNullException("subjectManager");

            // The earlier errors are copied into a new list, so the sequence the caller passed in
            // is never changed. Reading errors come first in the result.
            var errors = new List<string>(previousErrors == null ? Enumerable.Empty<string>() : previousErrors);
            var eet = request.Eet;
            // This is true only when the mode is Silent and EET is explicitly enabled. An
            // IsEnabled of null or false sends the request down the ordinary subject lookup.
            var silent = request.Mode == ReceiptRequestMode.Silent && eet.IsEnabled == true;
            CheckEetUsage(request, errors);

            if (request.ExternalId != null && request.Mode != ReceiptRequestMode.Silent)
                errors.Add("Parametr /id: (Id= v INI) lze použít jen v tichém režimu (/rezim:tichy).");
            if (request.PaymentMethod.HasValue && request.Mode != ReceiptRequestMode.Silent)
                errors.Add("Parametr /platba: (Platba= v INI) lze použít jen v tichém režimu (/rezim:tichy).");
            if (request.PrireTraEnabled.HasValue && request.Mode != ReceiptRequestMode.Silent)
                errors.Add("Parametr /priretra: (PrireTra= v INI) lze použít jen v tichém režimu (/rezim:tichy).");

            NewSubjectRequest newSubject = null;
            // On the EET path the subject id can be null while newSubject is set. That means the
            // subject must still be created.
            var subject = silent ? FindEetSubject(request, subjectManager, errors, out newSubject) : FindSubject(request.Subject, subjectManager, errors);

            // An existing subject uses its current preferences. A pending new subject uses fresh
            // defaults. With neither, preferences is null, ValidateItem returns null for every
            // item, and revenue stays empty.
            var preferences = subject != null ? subjectManager.GetContext(subject).PreferencesStore.Current
                : newSubject != null ? new Preferences() : null;

            var requestItems = request.Items.ToList();
            // In silent EET mode an empty item list is replaced by one item for the /castka
            // amount, with quantity 1. Its source text becomes the prefix of any error about that
            // item.
            if (silent && requestItems.Count == 0)
            {
                var amount = eet.Amount;
                if (amount != null)
                    requestItems.Add(new ReceiptRequestItem("Parametr /castka", EET_ITEM_NAME, 1, amount, null));
            }

            var revenue = new List<RevenueItem>();
            if (requestItems.Count == 0)
                errors.Add(silent ? "Požadavek neobsahuje žádnou položku účtenky ani částku tržby (/castka:)." : "Požadavek neobsahuje žádnou položku účtenky.");
            foreach (var item in requestItems)
            {
                var validated = ValidateItem(item, preferences, errors);
                if (validated != null)
                    revenue.Add(validated);
            }

            // The total is checked only when every item validated. A partial list would give a
            // misleading total or a false refund error.
            if (revenue.Count > 0 && revenue.Count == requestItems.Count)
                CheckTotal(revenue, request.PaymentMethod, errors);

            string receiptNumber = null;
            EetDeliveryInput eetInput = null;
            // EET checks run only when a subject's preferences are known. Otherwise the subject
            // lookup has already reported an error.
            if (silent && preferences != null)
            {
                receiptNumber = eet.Number;
                // Revenue is passed only when the request had explicit items. The single item
                // built from /castka would always match its own amount, so it is not
                // cross-checked.
                eetInput = ValidateEet(eet, preferences, request.Items.Count > 0 ? revenue : null, errors);
            }

            CheckOutputPath(request.OutputPath, errors);

            // When the request is invalid, the items, EET input, receipt number and new subject
            // are withheld. The revenue type comes from the request, then from the preferences,
            // then falls back to Standard. EetEnabled is null outside Silent mode.
            var isValid = errors.Count == 0;
            return new ReceiptRequestValidation(request, errors, subject,
                request.RevenueType ?? (preferences != null ? preferences.RevenueType : RevenueType.Standard),
                isValid ? revenue : new List<RevenueItem>(),
                eetEnabled: request.Mode == ReceiptRequestMode.Silent ? eet.IsEnabled : (bool?)null,
                eetInput: isValid ? eetInput : null, receiptNumber: isValid ? receiptNumber : null,
                issuedAt: silent ? eet.IssuedAt : null, newSubject: isValid ? newSubject : null,
                isRoundAmount: isValid && silent ? false : (bool?)null);
        }

        private static void CheckTotal(IReadOnlyList<RevenueItem> items, PaymentMethod? paymentMethod, List<string> errors)
        {
            // Items are added to a Revenue so the total and refund sign are computed the same way
            // as elsewhere.
            var revenue = new Revenue();
            foreach (var item in items)
                revenue.Add(item);

            // A zero total is rejected and the refund check is skipped, because it would not
            // apply.
            if (revenue.TotalAmount == 0)
            {
                errors.Add("Celková částka účtenky je nulová – účtenku s nulovou částkou nelze vystavit.");
                return;
            }
            // The refund check runs only when /platba: was given. For example, a total of -100
            // with a method whose IsRefundAllowed is false adds an error naming Cash, BankTransfer
            // and Other as alternatives.
            if (revenue.IsRefund && paymentMethod.HasValue)
            {
                var method = paymentMethod.Value;
                if (!PaymentMethodInfo.Get(method).IsRefundAllowed)
                    errors.Add(string.Format("Parametr /platba:{0}: Vratku (zápornou celkovou částku {1}) nelze vystavit tímto způsobem platby – použijte {2}, {3} nebo {4}.",
                        method, revenue.TotalAmount.ToString(AppCulture.Czech), PaymentMethod.Cash, PaymentMethod.BankTransfer, PaymentMethod.Other));
            }
        }

        internal static void CheckOutputPath(string outputPath, List<string> errors)
        {
            // A null path means no output file was requested, so there is nothing to check.
            if (outputPath == null) return;
            // A bare file name such as out.txt has an empty directory part, so it is reported as a
            // missing folder.
            var directory = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                errors.Add("Složka pro výstupní soubor " + outputPath + " neexistuje.");
            else if (Directory.Exists(outputPath))
                errors.Add("Výstupní soubor " + outputPath + " je složka.");
        }

        /// <summary>Why it exists: EET request values are valid only within a command mode that has explicit EET enabled.</summary>
        private static void CheckEetUsage(ReceiptRequest request, List<string> errors)
        {
            var eet = request.Eet;
            // With no EET values and no explicit /eet: there is nothing to check.
            if (!eet.HasValues && eet.IsEnabled == null) return;

            // Outside Silent mode, one error covers all EET parameters. The early return keeps the
            // second message from being added as well.
            if (request.Mode != ReceiptRequestMode.Silent)
            {
                errors.Add("Parametry EET (/eet:, /dic:, /eic:, /castka:, …) lze použít jen v tichém režimu (/rezim:tichy).");
                return;
            }
            // In Silent mode, EET values still need IsEnabled to be exactly true. Both false and
            // unset are rejected.
            if (eet.HasValues && eet.IsEnabled != true)
                errors.Add("Parametry EET (/dic:, /eic:, /cislo:, /castka:, …) lze použít jen s /eet:ano v tichém režimu.");
        }

        /// <summary>Why it exists: pure-EET tichý režim finds subject by /subjekt:, DIČ or EIC; new subject is created only by DIČ/EIC.</summary>
        private static string FindEetSubject(ReceiptRequest request, ISubjectManager subjectManager, List<string> errors, out NewSubjectRequest newSubject)
        {
            newSubject = null;
            var eet = request.Eet;
            // Without /subjekt:, DIČ or EIC, the lookup falls back to the active subject, just as
            // outside EET mode.
            if (request.Subject == null && eet.TaxIdNumber == null && eet.Eic == null)
                return FindSubject(null, subjectManager, errors);

            List<SubjectInfo> matches;
            if (request.Subject != null)
            {
                // /subjekt: is tried as a subject Id first, then as a DIČ or EIC identifier.
                var byId = SubjectLookup.FindById(subjectManager, request.Subject);
                matches = byId != null ? new List<SubjectInfo> { byId } : SubjectLookup.FindByIdentifiers(subjectManager, new[] { request.Subject });
            }
            else
                matches = SubjectLookup.FindByIdentifiers(subjectManager, new[] { eet.TaxIdNumber, eet.Eic });

            // Only a single match is accepted. Several matches are ambiguous and are reported with
            // their names, so the user can pick an Id.
            if (matches.Count == 1)
                return matches[0].Id;
            if (matches.Count > 1)
            {
                errors.Add("DIČ/EIC odpovídá více subjektům (" + string.Join(", ", matches.Select(s => s.Name)) + ") – zadejte Id subjektu (/subjekt:).");
                return null;
            }

            // Subject not found → ordered as new subject by DIČ/EIC.
            var taxIdNumber = eet.EffectiveTaxIdNumber ?? (PreferenceValidator.IsEic(SubjectLookup.Normalize(request.Subject)) ? SubjectLookup.Normalize(request.Subject) : null);
            // Without a DIČ or EIC, no new subject can be created. The message depends on whether
            // /subjekt: was given.
            if (taxIdNumber == null)
            {
                errors.Add(request.Subject != null
                    ? "Subjekt „" + request.Subject + "“ neexistuje (zadejte Id, DIČ nebo EIC subjektu; nový subjekt se založí podle /dic: nebo /eic:)."
                    : "Zadejte subjekt (/subjekt:) nebo DIČ či EIC (/dic:, /eic:).");
                return null;
            }

            // The new subject is named with the prefix plus the identifier. A name already used by
            // another subject blocks the creation.
            var name = NEW_SUBJECT_NAME_PREFIX + taxIdNumber;
            var conflict = subjectManager.FindNameConflict(name, null);
            if (conflict != null)
            {
                errors.Add("Subjekt s DIČ/EIC " + taxIdNumber + " neexistuje a nový nelze založit – název „" + name + "“ koliduje se subjektem „" + conflict.Name + "“.");
                return null;
            }

            // A missing DIČ or EIC is filled from the identifier that was found. The subject id
            // stays null because the subject is only created after confirmation.
            newSubject = new NewSubjectRequest(name, eet.TaxIdNumber ?? taxIdNumber, eet.Eic ?? taxIdNumber, eet);
            return null;
        }

        private static string FindSubject(string subject, ISubjectManager subjectManager, List<string> errors)
        {
            // Without an explicit subject, the active subject is used. A missing active subject is
            // reported, and null is returned.
            if (subject == null)
            {
                if (subjectManager.ActiveSubjectId == null)
                    errors.Add("Není aktivní žádný subjekt.");
                return subjectManager.ActiveSubjectId;
            }
            return SubjectLookup.Find(subject, subjectManager, errors);
        }

        /// <summary>How it works: validates EET overrides (with preference fallback for identification) and cross-checks the requested amount against the calculated total.</summary>
        private static EetDeliveryInput ValidateEet(EetRequest eet, Preferences preferences, IReadOnlyList<RevenueItem> items, List<string> errors)
        {
            // Each value takes the request override first and the subject's preference second. The
            // merged values are only used for validation.
            var eic = eet.EffectiveEic ?? preferences.Eic;
            var businessId = eet.UnitId ?? preferences.BusinessId;
            var cashRegisterId = eet.CashRegisterId ?? preferences.CashRegisterId;
            var number = eet.Number ?? preferences.DisplayReceiptNumber;
            var delegatingEic = eet.DelegatingEic ?? preferences.EetDelegatingEic;

            // DIČ is validated only when it was given. The other values are always validated, so a
            // missing EIC, business id or cash register id in both the request and the preferences
            // is reported.
            AddError(errors, "/dic:", eet.TaxIdNumber == null ? null : PreferenceValidator.TaxIdNumber(eet.TaxIdNumber));
            AddError(errors, "/eic:", PreferenceValidator.Eic(eic, true));
            AddError(errors, "/provozovna:", PreferenceValidator.BusinessId(businessId, true));
            AddError(errors, "/pokladna:", PreferenceValidator.CashRegisterId(cashRegisterId, true));
            AddError(errors, "/cislo:", PreferenceValidator.RevenueNumber(number));
            AddError(errors, "/eicpoverujiciho:", PreferenceValidator.DelegatingEic(delegatingEic));

            decimal? amount = eet.Amount;
            // For example, 10.005 rounds to 10.00, which differs from the input, so it is
            // reported. 12.50 passes.
            if (amount != null && !HasAtMostTwoDecimals(amount.Value))
                errors.Add("EET (/castka:): Částka " + amount.Value.ToString(AppCulture.Czech) + " má více než 2 desetinná místa.");
            if (items != null && items.Count > 0)
            {
                // The total is computed the same way as a real receipt would be. It is compared
                // with the requested amount as an exact decimal.
                var revenue = new Revenue(number);
                foreach (var item in items)
                    revenue.Add(item);
                var total = Receipt.Create(revenue, DateTime.Now).Totals.TotalAmount;
                if (amount != null && amount.Value != total)
                    errors.Add("EET (/castka:): Částka " + amount.Value.ToString(AppCulture.Czech) + " nesouhlasí s celkovou částkou účtenky " + total.ToString(AppCulture.Czech) + ".");
            }

            // The returned input holds only the request's own overrides, not the preference
            // fallbacks used above.
            return new EetDeliveryInput
            {
                Eic = eet.EffectiveEic,
                UnitId = eet.UnitId,
                CashRegisterId = eet.CashRegisterId,
                CertificateThumbprint = eet.CertificateThumbprint,
                Environment = eet.Environment,
                IsVerification = eet.IsVerification,
                DelegatingEic = eet.DelegatingEic,
                IsMultipleTaxpayers = eet.IsMultipleTaxpayers,
                AmountForLaterDrawing = eet.AmountForLaterDrawing,
                LaterDrawingAmount = eet.LaterDrawingAmount
            };
        }

        private static bool HasAtMostTwoDecimals(decimal amount)
        {
            // Math.Round to 2 places leaves amounts with two or fewer decimals unchanged, so
            // equality means no extra digits.
            return Math.Round(amount, 2) == amount;
        }

        private static void AddError(List<string> errors, string parameter, string error)
        {
            // A null or empty validator result means the value passed. Anything else gets the
            // parameter name as a prefix.
            if (!string.IsNullOrEmpty(error))
                errors.Add("EET (" + parameter + "): " + error);
        }

        /// <summary>Why it exists: combines command-line overrides with the active subject's preferences before the UI opens and validates the result.</summary>
        private static RevenueItem ValidateItem(ReceiptRequestItem item, Preferences preferences, List<string> errors)
        {
            // The count before this item's checks shows whether this item added any errors.
            var errorCount = errors.Count;
            if (string.IsNullOrWhiteSpace(item.Name))
                errors.Add(item.Source + ": Chybí název položky.");

            if (item.Quantity != null || item.UnitPrice != null)
            {
                // A missing quantity or unit price is replaced by 1 only here, so the value that
                // was given can still be validated on its own.
                var validation = RevenueItem.Validate(item.Quantity ?? 1m, item.UnitPrice ?? 1m);
                if (validation != null)
                    errors.Add(item.Source + ": " + validation);
            }

            VatRate? vatRate = null;
            if (preferences != null)
            {
                // A VAT payer uses the item's rate or the subject's default. A non-payer may not
                // state a rate at all.
                if (preferences.IsVatPayer)
                    vatRate = item.VatRate ?? preferences.DefaultVatRate.ToVatRate();
                else if (item.VatRate != null)
                    errors.Add(item.Source + ": Subjekt není plátce DPH – sazbu DPH nelze zadat.");
            }

            // Returns null on any error for this item, without preferences, or when quantity or
            // price is missing. Those gaps were already reported by the checks above or by the
            // subject lookup.
            if (errors.Count != errorCount || preferences == null || item.Quantity == null || item.UnitPrice == null)
                return null;

            return new RevenueItem(item.Name.Trim(), item.Quantity.Value, item.UnitPrice.Value, vatRate);
        }
    }

    /// <summary>Why it exists: a new subject can be deferred until the user confirms unattended EET delivery.</summary>
    public sealed class NewSubjectRequest
    {
        /// <summary>
        /// Name and eet are required. The tax id and EIC may be null.
        /// </summary>
        public NewSubjectRequest(string name, string taxIdNumber, string eic, EetRequest eet)
        {
            Name = name ?? throw new ArgumentNullException("name");
            TaxIdNumber = taxIdNumber;
            Eic = eic;
            Eet = eet ?? throw new ArgumentNullException("eet");
        }

        public string Name { get; private set; }
        public string TaxIdNumber { get; private set; }
        public string Eic { get; private set; }
        public EetRequest Eet { get; private set; }

        /// <summary>How it works: completes EET-enabled preferences with the subject identity and every overridden EET/business value.</summary>
        public void ApplyTo(Preferences preferences)
        {
            // The identity is always overwritten, even with null. The other values change only
            // when the request overrode them, and EET is switched on unconditionally.
            if (preferences == null) throw new ArgumentNullException("preferences");
            preferences.TaxIdNumber = TaxIdNumber;
            preferences.Eic = Eic;
            preferences.BusinessId = Eet.UnitId ?? preferences.BusinessId;
            preferences.CashRegisterId = Eet.CashRegisterId ?? preferences.CashRegisterId;
            preferences.IsEetEnabled = true;
            preferences.EetEnvironment = Eet.Environment ?? preferences.EetEnvironment;
            preferences.IsEetVerification = Eet.IsVerification ?? preferences.IsEetVerification;
            preferences.EetCertificateThumbprint = Eet.CertificateThumbprint ?? preferences.EetCertificateThumbprint;
            preferences.EetDelegatingEic = Eet.DelegatingEic ?? preferences.EetDelegatingEic;
            preferences.IsEetMultipleTaxpayers = Eet.IsMultipleTaxpayers ?? preferences.IsEetMultipleTaxpayers;
        }
    }

    /// <summary>
    /// Carries the validation outcome. IsValid is derived from the error count, so it always agrees
    /// with Errors.
    /// </summary>
    public sealed class ReceiptRequestValidation
    {
        public ReceiptRequestValidation(ReceiptRequest request, IReadOnlyList<string> errors, string subjectId,
            RevenueType revenueType, IReadOnlyList<RevenueItem> items, bool? eetEnabled = null, EetDeliveryInput eetInput = null, string receiptNumber = null, DateTime? issuedAt = null, NewSubjectRequest newSubject = null, bool? isRoundAmount = null)
        {
            Request = request ?? throw new ArgumentNullException("request");
            Errors = errors ?? throw new ArgumentNullException("errors");
            SubjectId = subjectId;
            RevenueType = revenueType;
            Items = items ?? throw new ArgumentNullException("items");
            EetEnabled = eetEnabled;
            EetInput = eetInput;
            ReceiptNumber = receiptNumber;
            IssuedAt = issuedAt;
            NewSubject = newSubject;
            IsRoundAmount = isRoundAmount;
        }

        public ReceiptRequest Request { get; private set; }
        public IReadOnlyList<string> Errors { get; private set; }
        public bool IsValid { get { return Errors.Count == 0; } }

        public string SubjectId { get; private set; }
        public RevenueType RevenueType { get; private set; }
        public IReadOnlyList<RevenueItem> Items { get; private set; }
        public bool? EetEnabled { get; private set; }
        public EetDeliveryInput EetInput { get; private set; }
        public string ReceiptNumber { get; private set; }
        public DateTime? IssuedAt { get; private set; }
        public NewSubjectRequest NewSubject { get; private set; }
        public bool? IsRoundAmount { get; private set; }
    }
}
