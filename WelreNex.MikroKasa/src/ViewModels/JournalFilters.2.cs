/*
 * Supplies the option lists for the journal filter drop-downs and turns a JournalQuery into
 * labelled lines that summarise its restrictions. Each option pairs a value with its display text.
 * The nullable lists start with a "Vše" entry whose value is null. Describe runs a fixed, ordered
 * table of describers, one per group of query properties, and keeps the lines they return.
 * Describers that need readable names rebuild the matching option list and look the value up in
 * it, so the summary uses the same texts as the menus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.ViewModels
{
    /// <summary>
    /// Položka nabídky filtru – hodnota a text, který se na obrazovce ukáže.
    /// </summary>
    public sealed class JournalFilterOption<T>
    {
        /// <summary>
        /// A null text becomes empty, so Text and ToString never return null.
        /// </summary>
        public JournalFilterOption(T value, string text)
        {
            Value = value;
            Text = text ?? string.Empty;
        }

        public T Value { get; }
        public string Text { get; }
        /// <summary>
        /// List controls that show items through ToString display Text.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// Nabídky filtru v deníku a stručný popis dotazu.
    /// </summary>
    public static class JournalFilters
    {
        /// <summary>
        /// Volba nabídky, která nic neomezuje.
        /// </summary>
        public const string ALL_TEXT = "Vše";

        public static IReadOnlyList<JournalFilterOption<JournalPeriod>> CreatePeriods()
        {
            // Every enum value becomes an option, in the order Enum.GetValues returns them
            // (ascending underlying value); there is no "all" entry here.
            return Enum.GetValues(typeof(JournalPeriod)).Cast<JournalPeriod>()
                       .Select(period => new JournalFilterOption<JournalPeriod>(period, JournalPeriods.GetText(period)))
                       .ToList();
        }

        public static IReadOnlyList<JournalFilterOption<JournalSearchField>> CreateSearchFields()
        {
            return Enum.GetValues(typeof(JournalSearchField)).Cast<JournalSearchField>()
                       .Select(field => new JournalFilterOption<JournalSearchField>(field, DeliveryTexts.GetSearchFieldText(field)))
                       .ToList();
        }

        /// <summary>
        /// První volba je <c>null</c> – ta nic neomezuje.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<ReceiptSource?>> CreateSources()
        {
            // The null "Vše" entry comes first and is followed by every ReceiptSource value, so
            // selecting null means no restriction on source.
            return new[] { new JournalFilterOption<ReceiptSource?>(null, ALL_TEXT) }
                .Concat(Enum.GetValues(typeof(ReceiptSource)).Cast<ReceiptSource>()
                            .Select(source => new JournalFilterOption<ReceiptSource?>(source, DeliveryTexts.GetSourceText(source))))
                .ToList();
        }

        /// <summary>
        /// První volba je <c>null</c> – ta nic neomezuje.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<PaymentMethod?>> CreatePaymentMethods()
        {
            // The payment methods come from PaymentMethodInfo.All, not from the enum, so their
            // order and display names follow that list.
            return new[] { new JournalFilterOption<PaymentMethod?>(null, ALL_TEXT) }
                .Concat(PaymentMethodInfo.All.Select(info => new JournalFilterOption<PaymentMethod?>(info.Method, info.DisplayName)))
                .ToList();
        }

        /// <summary>
        /// Nabídka cílů doručení.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<DeliveryTarget>> CreateDeliveryTargets()
        {
            return Enum.GetValues(typeof(DeliveryTarget)).Cast<DeliveryTarget>()
                       .Select(target => new JournalFilterOption<DeliveryTarget>(target, DeliveryService.GetTargetName(target)))
                       .ToList();
        }

        /// <summary>
        /// Nabídka stavů doručení.
        /// </summary>
        public static IReadOnlyList<JournalFilterOption<DeliveryFilter>> CreateDeliveryFilters()
        {
            // OrderBy on a bool puts false before true and is stable, so Delivered moves to the
            // end and all other filters keep their Enum.GetValues order.
            return Enum.GetValues(typeof(DeliveryFilter)).Cast<DeliveryFilter>()
                       .OrderBy(filter => filter == DeliveryFilter.Delivered)
                       .Select(filter => new JournalFilterOption<DeliveryFilter>(filter, DeliveryTexts.GetFilterText(filter)))
                       .ToList();
        }

        /// <summary>
        /// Vlastnosti dotazu, které popisuje <see cref="Describe(JournalQuery)"/>.
        /// </summary>
        public static IReadOnlyCollection<string> DescribedProperties
        {
            // Flattens the property names of every describer into a new list on each read. Limit
            // is included even though its describer never produces a line.
            get { return s_describers.SelectMany(d => d.Properties).ToList(); }
        }

        /// <summary>
        /// Omezení, která jsou v dotazu uvedená, každé jako jeden řádek popisu.
        /// </summary>
        public static IReadOnlyList<JournalDetailField> Describe(JournalQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            // Lines keep the order of s_describers, and null results drop out. The period
            // describer always returns a line, so the result is never empty.
            return s_describers.Select(describer => describer.Describe(query)).Where(field => field != null).ToList();
        }

        private static string GetText<T>(IEnumerable<JournalFilterOption<T>> options, T value)
        {
            // Returns the text of the first option whose value equals the given one; when none
            // matches it falls back to value.ToString(), or null when the value is null.
            return options.FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.Value, value))?.Text
                   ?? value?.ToString();
        }

        private static JournalDetailField DescribePeriod(JournalQuery query)
        {
            // With no bounds at all it still returns a line that names the unrestricted period.
            if (query.From == null && query.To == null)
            {
                return new JournalDetailField("Období", JournalPeriods.GetText(JournalPeriod.All));
            }

            string from = query.From == null ? null : FormatBoundary(query.From.Value);
            // To is read as an exclusive bound. At midnight it is shown as the previous day, so a
            // To at midnight of the 10th reads as the 9th, the last day included. At any other
            // time it is shown as "před" plus the full date and time.
            string to = query.To == null ? null
                        : query.To.Value.TimeOfDay != TimeSpan.Zero
                              ? "před " + JournalFormat.FormatDateTime(query.To.Value)
                              : query.To.Value.AddDays(-1).ToString(JournalFormat.DATE, AppCulture.Czech);

            // Both bounds give "from – to"; only From gives "od from"; otherwise only To is set
            // and the text becomes "do" plus the To text.
            string text = from != null && to != null ? from + " – " + to
                          : from != null ? "od " + from
                          : "do " + to;
            return new JournalDetailField("Období", text);
        }

        private static JournalDetailField DescribeRecorded(JournalQuery query)
        {
            if (query.RecordedAfter == null && query.RecordedUntil == null)
            {
                return null;
            }

            var parts = new List<string>();
            if (query.RecordedAfter != null)
            {
                // RecordedAfter is shown as exclusive ("po") and RecordedUntil as inclusive
                // ("včetně"). When both are set they are joined by ", ".
                parts.Add("po " + JournalFormat.FormatDateTime(query.RecordedAfter));
            }
            if (query.RecordedUntil != null)
            {
                parts.Add("do " + JournalFormat.FormatDateTime(query.RecordedUntil) + " včetně");
            }
            return new JournalDetailField("Zapsané", string.Join(", ", parts));
        }

        private static string FormatBoundary(DateTime value)
        {
            // A midnight value is shown as a date only; any other time keeps the full date and
            // time.
            return value.TimeOfDay != TimeSpan.Zero
                ? JournalFormat.FormatDateTime(value)
                : value.ToString(JournalFormat.DATE, AppCulture.Czech);
        }

        private static JournalDetailField DescribeSource(JournalQuery query)
        {
            return query.Source == null
                ? null
                : new JournalDetailField("Zdroj", GetText(CreateSources(), query.Source));
        }

        private static JournalDetailField DescribePaymentMethod(JournalQuery query)
        {
            return query.PaymentMethod == null
                ? null
                : new JournalDetailField("Způsob platby", GetText(CreatePaymentMethods(), query.PaymentMethod));
        }

        private static JournalDetailField DescribeDeliveryFilter(JournalQuery query)
        {
            if (query.DeliveryFilter == DeliveryFilter.All)
            {
                return null;
            }

            // The text comes from the same option list as the menu, so it matches what the user
            // picked.
            string value = GetText(CreateDeliveryFilters(), query.DeliveryFilter);
            if (query.DeliveryFilter == DeliveryFilter.Overdue)
            {
                // Only Overdue gets this note: without OverdueBefore no age limit is applied,
                // otherwise the creation cutoff is shown.
                value += query.OverdueBefore == null
                             ? " (stáří se nehlídá – žádná)"
                             : " (založené do " + JournalFormat.FormatDateTime(query.OverdueBefore) + ")";
            }
            // The label names the delivery target, so the same filter reads differently for each
            // target.
            return new JournalDetailField("Stav " + DeliveryService.GetTargetName(query.DeliveryTarget), value);
        }

        private static JournalDetailField DescribeDataFilter(JournalQuery query)
        {
            if (query.DataFilter == null)
            {
                return null;
            }

            string name = "Údaje " + DeliveryService.GetTargetName(query.DeliveryTarget);
            // For EET only the conditions that are set are listed. An EET filter with neither
            // condition set is still shown, as "Vše".
            if (query.DataFilter is EetDeliveryDataFilter eet)
            {
                var parts = new List<string>();
                if (eet.Environment.HasValue)
                {
                    // false is passed because the verification mode has its own part just below.
                    parts.Add("prostředí " + DeliveryTexts.GetEnvironmentText(eet.Environment.Value, false));
                }
                if (eet.IsVerification.HasValue)
                {
                    parts.Add(eet.IsVerification.Value ? "ověřovací režim" : "bez ověřovacího režimu");
                }
                return new JournalDetailField(name, parts.Count == 0 ? ALL_TEXT : string.Join(", ", parts));
            }
            // Other filter types have no readable description, so their type name is shown.
            return new JournalDetailField(name, query.DataFilter.GetType().Name);
        }

        private static JournalDetailField DescribeSearch(JournalQuery query)
        {
            // A null or whitespace-only search gives no line; otherwise the trimmed text is shown
            // in Czech quotation marks.
            string search = (query.SearchText ?? string.Empty).Trim();
            if (search.Length == 0)
            {
                return null;
            }

            string where = query.SearchField == JournalSearchField.All
                ? "ve všech údajích"
                : "v údaji " + GetText(CreateSearchFields(), query.SearchField);
            return new JournalDetailField("Hledat", "„" + search + "“ " + where);
        }

        // Každá vlastnost dotazu patří právě jednomu popisu; Limit se nepopisuje.
        private static readonly QueryDescriber[] s_describers =
        {
            new QueryDescriber(DescribePeriod, nameof(JournalQuery.From), nameof(JournalQuery.To)),
            new QueryDescriber(DescribeRecorded, nameof(JournalQuery.RecordedAfter), nameof(JournalQuery.RecordedUntil)),
            new QueryDescriber(DescribeSource, nameof(JournalQuery.Source)),
            new QueryDescriber(DescribePaymentMethod, nameof(JournalQuery.PaymentMethod)),
            new QueryDescriber(DescribeDeliveryFilter, nameof(JournalQuery.DeliveryTarget),
                               nameof(JournalQuery.DeliveryFilter), nameof(JournalQuery.OverdueBefore)),
            new QueryDescriber(DescribeDataFilter, nameof(JournalQuery.DataFilter)),
            new QueryDescriber(DescribeSearch, nameof(JournalQuery.SearchText), nameof(JournalQuery.SearchField)),
            new QueryDescriber(_ => null, nameof(JournalQuery.Limit))
        };

        /// <summary>
        /// Pairs a describe function with the names of the query properties it covers. Describe
        /// simply calls that function.
        /// </summary>
        private sealed class QueryDescriber
        {
            private readonly Func<JournalQuery, JournalDetailField> m_describe;

            public QueryDescriber(Func<JournalQuery, JournalDetailField> describe, params string[] properties)
            {
                m_describe = describe;
                Properties = properties;
            }

            public IReadOnlyList<string> Properties { get; }

            public JournalDetailField Describe(JournalQuery query)
            {
                return m_describe(query);
            }
        }
    }
}
