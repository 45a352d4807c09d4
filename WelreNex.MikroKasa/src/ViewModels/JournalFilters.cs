using System;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Položka filtru v okně se záznamy – hodnota (null = „Vše“) a její popisek.
    /// </summary>
    public sealed class JournalFilterOption<T>
    {
        /// <summary>
        /// A null text becomes empty, so ToString never returns null.
        /// </summary>
        public JournalFilterOption(T value, string text)
        {
            this.Value = value;
            this.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Hodnota, které filtr odpovídá.
        /// </summary>
        public T Value { get; }

        /// <summary>
        /// Popisek tak, jak se ukazuje uživateli.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Kvůli pohodlnému zobrazení v seznamech.
        /// </summary>
        public override string ToString() => this.Text;
    }

    /// <summary>
    /// Nabídky filtrů okna se záznamy spolu s jejich popisky a popis nastavených filtrů.
    /// </summary>
    public static class JournalFilters
    {
        /// <summary>
        /// Popisek volby filtru znamenající „bez omezení“.
        /// </summary>
        public const string ALL_TEXT = "Vše";

        /// <summary>
        /// Předvolená období v pořadí jejich hodnot.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<JournalPeriod>> CreatePeriods()
        {
            // Enum.GetValues returns values sorted by their numeric value. A period without a text
            // in JournalPeriods.GetText makes this throw.
            return ((JournalPeriod[])Enum.GetValues(typeof(JournalPeriod)))
                .Select(period => new JournalFilterOption<JournalPeriod>(period, JournalPeriods.GetText(period)))
                .ToList();
        }

        /// <summary>
        /// Údaje, v nichž se hledá.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<JournalSearchField>> CreateSearchFields()
        {
            return ((JournalSearchField[])Enum.GetValues(typeof(JournalSearchField)))
                .Select(field => new JournalFilterOption<JournalSearchField>(field, DeliveryTexts.GetSearchFieldText(field)))
                .ToList();
        }

        /// <summary>
        /// Zdroje účtenek; null znamená všechny.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<ReceiptSource?>> CreateSources()
        {
            // The null "Vše" option comes first and matches a query whose Source is not set.
            return new[] { new JournalFilterOption<ReceiptSource?>(null, ALL_TEXT) }
                .Concat(((ReceiptSource[])Enum.GetValues(typeof(ReceiptSource)))
                    .Select(source => new JournalFilterOption<ReceiptSource?>(source, DeliveryTexts.GetSourceText(source))))
                .ToList();
        }

        /// <summary>
        /// Způsoby platby; null znamená všechny.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<PaymentMethod?>> CreatePaymentMethods()
        {
            return new[] { new JournalFilterOption<PaymentMethod?>(null, ALL_TEXT) }
                .Concat(PaymentMethodInfo.All.Select(info => new JournalFilterOption<PaymentMethod?>(info.Method, info.DisplayName)))
                .ToList();
        }

        /// <summary>
        /// Schránky odesílání, jejichž záznamy se v seznamu zobrazují.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<DeliveryTarget>> CreateDeliveryTargets()
        {
            return ((DeliveryTarget[])Enum.GetValues(typeof(DeliveryTarget)))
                .Select(target => new JournalFilterOption<DeliveryTarget>(target, DeliveryService.GetTargetName(target)))
                .ToList();
        }

        /// <summary>
        /// Stavy odeslání příslušné schránky; <see cref="DeliveryFilter.Delivered"/> se řadí na konec.
        /// <see cref="DeliveryFilter.All"/> znamená, že se podle nich nefiltruje.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<DeliveryFilter>> CreateDeliveryFilters()
        {
            // OrderBy is stable and false sorts before true. Delivered therefore moves to the end while
            // the others keep their value order.
            return ((DeliveryFilter[])Enum.GetValues(typeof(DeliveryFilter)))
                .OrderBy(filter => filter == DeliveryFilter.Delivered)
                .Select(filter => new JournalFilterOption<DeliveryFilter>(filter, DeliveryTexts.GetFilterText(filter)))
                .ToList();
        }

        /// <summary>
        /// Názvy vlastností dotazu, které popisovače filtrů pokrývají.
        /// </summary>
        public static IReadOnlyCollection<string> DescribedProperties
        {
            // Builds a new list on each call. Limit is listed as covered even though its describer
            // always returns null.
            get { return s_describers.SelectMany(describer => describer.Properties).ToList(); }
        }

        /// <summary>
        /// Popis nastavených filtrů pro okno se záznamy – ať je z něj vidět, podle čeho se
        /// zrovna filtruje.
        /// </summary>
        /// <remarks>
        /// Dotaz se tu popisuje sám ze svých vlastností.
        /// </remarks>
        public static IReadOnlyList<JournalDetailField> Describe(JournalQuery query)
        {
            if (query == null)
                throw new ArgumentNullException("query");

            // Rows follow the order of s_describers. Describers returning null, meaning the filter
            // is not set, add no row.
            return s_describers
                .Select(describer => describer.Describe(query))
                .Where(field => field != null)
                .ToList();
        }

        /// <summary>
        /// Období dotazu ve tvaru „X – Y“, „od X“ nebo „do Y“.
        /// </summary>
        private static JournalDetailField DescribePeriod(JournalQuery query)
        {
            string value;
            // With neither bound the period reads as the "Vše" period text, not as an empty value.
            if (!query.From.HasValue && !query.To.HasValue)
            {
                value = JournalPeriods.GetText(JournalPeriod.All);
            }
            else
            {
                // A start at midnight shows only the date. Any other time shows date and time.
                string from = query.From.HasValue ? FormatBoundary(query.From.Value) : null;
                // Konec je výlučný: o půlnoci se ukáže předchozí den, jinak čas s „před“.
                string to = !query.To.HasValue
                    ? null
                    : query.To.Value.TimeOfDay != TimeSpan.Zero
                        ? "před " + JournalFormat.FormatDateTime(query.To.Value)
                        : query.To.Value.AddDays(-1).ToString(JournalFormat.DATE, AppCulture.Czech);
                // Reaching here means at least one bound is set. So when from is null, to is not
                // null.
                value = from != null && to != null ? from + " – " + to
                    : from != null ? "od " + from
                    : "do " + to;
            }

            return new JournalDetailField("Období", value);
        }

        /// <summary>
        /// Rozmezí času zapsání jako „po X, do Y včetně“.
        /// </summary>
        private static JournalDetailField DescribeRecorded(JournalQuery query)
        {
            // Returns no row when neither bound is set. Unlike the period, this filter has no
            // "Vše" row.
            if (!query.RecordedAfter.HasValue && !query.RecordedUntil.HasValue)
                return null;

            var parts = new List<string>();
            if (query.RecordedAfter.HasValue)
                parts.Add("po " + JournalFormat.FormatDateTime(query.RecordedAfter));
            if (query.RecordedUntil.HasValue)
                parts.Add("do " + JournalFormat.FormatDateTime(query.RecordedUntil) + " včetně");

            return new JournalDetailField("Zapsané", string.Join(", ", parts));
        }

        /// <summary>
        /// Mez období: o půlnoci stačí datum, jinak datum a čas.
        /// </summary>
        private static string FormatBoundary(DateTime value) =>
            value.TimeOfDay == TimeSpan.Zero
                ? value.ToString(JournalFormat.DATE, AppCulture.Czech)
                : JournalFormat.FormatDateTime(value);

        /// <summary>
        /// Zdroj účtenky jako „Zdroj“ (jen pokud je nastavený).
        /// </summary>
        private static JournalDetailField DescribeSource(JournalQuery query)
        {
            // GetText falls back to the enum value's name when no option matches.
            return query.Source.HasValue
                ? new JournalDetailField("Zdroj", GetText(CreateSources(), query.Source))
                : null;
        }

        /// <summary>
        /// Způsob platby jako „Způsob platby“ (jen pokud je nastavený).
        /// </summary>
        private static JournalDetailField DescribePaymentMethod(JournalQuery query)
        {
            return query.PaymentMethod.HasValue
                ? new JournalDetailField("Způsob platby", GetText(CreatePaymentMethods(), query.PaymentMethod))
                : null;
        }

        /// <summary>
        /// Filtr stavu odeslání jako „Stav“ se jménem schránky (jen pokud je nastavený).
        /// </summary>
        private static JournalDetailField DescribeDeliveryFilter(JournalQuery query)
        {
            if (query.DeliveryFilter == DeliveryFilter.All)
                return null;

            string text = GetText(CreateDeliveryFilters(), query.DeliveryFilter);
            // Only Overdue adds the creation cutoff. Without OverdueBefore, the text states that
            // no record matches.
            if (query.DeliveryFilter == DeliveryFilter.Overdue)
            {
                text += query.OverdueBefore.HasValue
                    ? " (založené do " + JournalFormat.FormatDateTime(query.OverdueBefore) + ")"
                    : " (stáří se nehlídá – žádná)";
            }

            // The label carries the target name because the state filter applies to the selected
            // target's records.
            return new JournalDetailField("Stav " + DeliveryService.GetTargetName(query.DeliveryTarget), text);
        }

        /// <summary>
        /// Filtr podle údajů odeslání jako „Údaje“ se jménem schránky (jen pokud je nastavený).
        /// </summary>
        private static JournalDetailField DescribeDataFilter(JournalQuery query)
        {
            if (query.DataFilter == null)
                return null;

            var name = "Údaje " + DeliveryService.GetTargetName(query.DeliveryTarget);
            // Only the EET data filter is spelled out. Any other filter type shows just its type
            // name.
            if (query.DataFilter is EetDeliveryDataFilter eet)
            {
                var parts = new List<string>();
                // The environment text is asked for with verification false because verification
                // is listed as its own part.
                if (eet.Environment.HasValue)
                    parts.Add("prostředí " + DeliveryTexts.GetEnvironmentText(eet.Environment.Value, false));
                if (eet.IsVerification.HasValue)
                    parts.Add(eet.IsVerification.Value ? "ověřovací režim" : "bez ověřovacího režimu");

                // An EET filter with neither restriction shows "Vše" rather than an empty value.
                return new JournalDetailField(name, parts.Count == 0 ? ALL_TEXT : string.Join(", ", parts));
            }

            return new JournalDetailField(name, query.DataFilter.GetType().Name);
        }

        /// <summary>
        /// Hledaný text v daném údaji jako „Hledat“ (jen pokud je zadaný).
        /// </summary>
        private static JournalDetailField DescribeSearch(JournalQuery query)
        {
            // Whitespace-only search text counts as no search, and the shown text is trimmed.
            var text = (query.SearchText ?? "").Trim();
            if (text.Length == 0)
                return null;

            var where = query.SearchField == JournalSearchField.All ? "ve všech údajích" : "v údaji " + GetText(CreateSearchFields(), query.SearchField);

            return new JournalDetailField("Hledat", "„" + text + "“ " + where);
        }

        /// <summary>
        /// Popisovače filtrů spolu s vlastnostmi dotazu, které pokrývají.
        /// </summary>
        private static readonly QueryDescriber[] s_describers = new[]
        {
            new QueryDescriber(DescribePeriod, nameof(JournalQuery.From), nameof(JournalQuery.To)),
            new QueryDescriber(DescribeRecorded, nameof(JournalQuery.RecordedAfter), nameof(JournalQuery.RecordedUntil)),
            new QueryDescriber(DescribeSource, nameof(JournalQuery.Source)),
            new QueryDescriber(DescribePaymentMethod, nameof(JournalQuery.PaymentMethod)),
            new QueryDescriber(DescribeDeliveryFilter, nameof(JournalQuery.DeliveryTarget), nameof(JournalQuery.DeliveryFilter), nameof(JournalQuery.OverdueBefore)),
            new QueryDescriber(DescribeDataFilter, nameof(JournalQuery.DataFilter)),
            new QueryDescriber(DescribeSearch, nameof(JournalQuery.SearchText), nameof(JournalQuery.SearchField)),
            new QueryDescriber(_ => null, nameof(JournalQuery.Limit))
        };

        /// <summary>
        /// Popis filtru přiřazený k vlastnostem dotazu.
        /// </summary>
        private sealed class QueryDescriber
        {
            private readonly Func<JournalQuery, JournalDetailField> m_describe;

            /// <summary>
            /// The property names are kept as given and are not checked against JournalQuery here.
            /// </summary>
            public QueryDescriber(Func<JournalQuery, JournalDetailField> describe, params string[] properties)
            {
                m_describe = describe;
                this.Properties = properties;
            }

            public IReadOnlyList<string> Properties { get; }

            public JournalDetailField Describe(JournalQuery query) => m_describe(query);
        }

        /// <summary>
        /// Uses the first option whose value equals the given one. With no match it falls back to
        /// the value's ToString, which is null for a null value.
        /// </summary>
        private static string GetText<T>(IEnumerable<JournalFilterOption<T>> options, T value)
        {
            return options.FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.Value, value))?.Text ?? value?.ToString();
        }
    }
}
