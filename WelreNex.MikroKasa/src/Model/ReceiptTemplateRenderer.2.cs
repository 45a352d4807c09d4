/*
 * Produces printable receipt text from a template by replacing $NAME$ tokens with values from the
 * receipt and preferences, then wrapping lines to the configured print width. Built-in tokens come
 * from a static table of getters that are evaluated once per render against this instance's
 * receipt, preferences and revenue type info. Caller-supplied extra tokens are applied after the
 * built-ins and may not reuse a built-in name. Before any substitution, lines holding only the
 * payments or refund token are removed when that token's value is empty. The template file name is
 * chosen from the revenue type and the VAT payer flag.
 */
using WelreNex.MikroKasa.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Renders receipt templates by substituting placeholders such as <c>$POLOZKY$</c> and
    /// <c>$TRZBA$</c> with receipt data. Templates are selected by revenue type and whether
    /// the subject is a VAT payer.
    /// </summary>
    public sealed class ReceiptTemplateRenderer
    {
        public const string PAYMENTS_PLACEHOLDER = "$UHRADA$";
        public const string REFUND_PLACEHOLDER = "$VRATKA$";
        public const string REFUND_TEXT = "VRATKA";

        /// <summary>
        /// Replacement runs over the whole text in this list order, so token text inside an earlier
        /// value, such as a header containing $DIC$, is also replaced by the later entry. Tokens
        /// are bounded by dollar signs, so $TRZBA$ never matches inside $TRZBA_Z$.
        /// </summary>
        private static readonly IReadOnlyList<KeyValuePair<string, Func<ReceiptTemplateRenderer, string>>> s_builtInValues =
            new[]
            {
                Value("$ZAHLAVI$", renderer => renderer.m_preferences.PrintHeader),
                Value(REFUND_PLACEHOLDER, renderer => renderer.m_receipt.IsRefund ? REFUND_TEXT : string.Empty),
                Value("$ZAPATI$", renderer => renderer.m_preferences.PrintFooter),
                Value("$DIC$", renderer => renderer.m_preferences.TaxIdNumber),
                Value("$PROVOZOVNA$", renderer => renderer.m_preferences.BusinessId),
                Value("$POKLADNA$", renderer => renderer.m_preferences.CashRegisterId),
                Value("$ZVLASTNI_PRODEJ$", renderer => renderer.m_revenueType.GetPrintText(renderer.m_preferences)),
                Value("$POLOZKY$", renderer => renderer.BuildItems()),
                Value("$UCTENKA$", renderer => renderer.m_receipt.Number),
                Value("$DATUM$", renderer => Format("{0:dd.MM.yyyy HH:mm:ss}", renderer.m_receipt.IssuedAt)),
                Value("$TRZBA_Z$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.SumBasic)),
                Value("$TRZBA_S$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.SumReduced)),
                Value("$TRZBA_N$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.SumZero)),
                Value("$TRZBA$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.TotalAmount)),
                Value(PAYMENTS_PLACEHOLDER, renderer => renderer.BuildPayments()),
                Value("$ZAKLAD_Z$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.BaseBasic)),
                Value("$DPH_Z$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.VatBasic)),
                Value("$ZAKLAD_S$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.BaseReduced)),
                Value("$DPH_S$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.VatReduced)),
                Value("$REZIM_Z$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.SpecialSchemeBasic)),
                Value("$REZIM_S$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.SpecialSchemeReduced)),
                Value("$REZIM_N$", renderer => Format("{0:0.00}", renderer.m_receipt.Totals.SpecialSchemeZero)),
                Value("$SAZBA_Z$", renderer => VatRateTable.Default.GetPercent(VatRate.Basic).ToPercentString()),
                Value("$SAZBA_S$", renderer => VatRateTable.Default.GetPercent(VatRate.Reduced).ToPercentString()),
            };

        /// <summary>
        /// Only these two tokens get whole-line removal when their value is empty; any other empty
        /// token leaves its line in place.
        /// </summary>
        private static readonly IReadOnlyList<KeyValuePair<string, Regex>> s_omittableLinePatterns =
            new[]
            {
                OmittableLine(PAYMENTS_PLACEHOLDER),
                OmittableLine(REFUND_PLACEHOLDER),
            };

        /// <summary>
        /// Ordinal set of built-in names, used by the constructor to reject extra values that would
        /// collide with them.
        /// </summary>
        private static readonly HashSet<string> s_builtInPlaceholderSet =
            new HashSet<string>(s_builtInValues.Select(value => value.Key), StringComparer.Ordinal);
        /// <summary>
        /// Matches uppercase letters, digits and underscores between two dollar signs, so lowercase
        /// tokens are not reported.
        /// </summary>
        private static readonly Regex s_placeholderPattern = new Regex(@"\$[A-Z0-9_]+\$", RegexOptions.CultureInvariant);

        private readonly Receipt m_receipt;
        private readonly Preferences m_preferences;
        private readonly RevenueTypeInfo m_revenueType;
        private readonly IReadOnlyDictionary<string, string> m_additionalValues;

        public ReceiptTemplateRenderer(
            Receipt receipt,
            Preferences preferences,
            IReadOnlyDictionary<string, string> additionalValues = null)
        {
            m_receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
            m_preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            m_revenueType = RevenueTypeInfo.Get(receipt.RevenueType);
            // A null dictionary becomes empty, so rendering never has to check it.
            m_additionalValues = additionalValues ?? new Dictionary<string, string>();
            // The first extra key that exactly equals a built-in name is reported, and
            // construction fails with that name in the message.
            string reservedPlaceholder = m_additionalValues.Keys.FirstOrDefault(s_builtInPlaceholderSet.Contains);
            if (reservedPlaceholder != null)
                throw new ArgumentException("Vestavěný placeholder " + reservedPlaceholder + " nelze přepsat.", nameof(additionalValues));
        }

        public string TemplateName
        {
            get { return m_revenueType.GetTemplateFileName(m_preferences.IsVatPayer); }
        }

        /// <summary>
        /// Lists the built-in names in table order, which is also the order in which they are
        /// replaced.
        /// </summary>
        public static IReadOnlyCollection<string> BuiltInPlaceholders { get; } = s_builtInValues
            .Select(value => value.Key)
            .ToList()
            .AsReadOnly();

        /// <summary>
        /// Returns each distinct token once, in order of first appearance, including tokens that no
        /// built-in or extra value covers; a null template counts as empty.
        /// </summary>
        public static IReadOnlyCollection<string> FindPlaceholders(string receiptTemplate)
        {
            return s_placeholderPattern
                .Matches(receiptTemplate ?? string.Empty)
                .Cast<Match>()
                .Select(match => match.Value)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        public string RenderTemplate(string receiptTemplate)
        {
            // Every getter runs once per render, including the item and payment builders, even if
            // the template never uses its token.
            var fixedValues = s_builtInValues.ToDictionary(
                value => value.Key,
                value => value.Value(this),
                StringComparer.Ordinal);
            foreach (KeyValuePair<string, Regex> pattern in s_omittableLinePatterns)
            {
                // For a receipt that is not a refund, $VRATKA$ is empty, so a template line made
                // of only that token plus trailing spaces is deleted together with its newline
                // instead of leaving a blank line.
                if (string.IsNullOrEmpty(fixedValues[pattern.Key]))
                    receiptTemplate = pattern.Value.Replace(receiptTemplate, string.Empty);
            }

            foreach (KeyValuePair<string, Func<ReceiptTemplateRenderer, string>> value in s_builtInValues)
                receiptTemplate = receiptTemplate.Replace(value.Key, fixedValues[value.Key]);

            // Extra values run after the built-ins, and a null value is written as an empty
            // string.
            foreach (KeyValuePair<string, string> value in m_additionalValues)
                receiptTemplate = receiptTemplate.Replace(value.Key, value.Value ?? string.Empty);

            // Wrap long lines for narrow printers.
            return WrapLines(receiptTemplate);
        }

        private static KeyValuePair<string, Func<ReceiptTemplateRenderer, string>> Value(
            string placeholder,
            Func<ReceiptTemplateRenderer, string> getValue)
        {
            return new KeyValuePair<string, Func<ReceiptTemplateRenderer, string>>(placeholder, getValue);
        }

        private static KeyValuePair<string, Regex> OmittableLine(string placeholder)
        {
            // In multiline mode the pattern anchors at a line start, allows spaces or tabs after
            // the token, and ends at a line break or the end of the text; a line with other text
            // before the token is kept.
            string pattern = "^" + Regex.Escape(placeholder) + "[ \\t]*(\\r?\\n|$)";
            return new KeyValuePair<string, Regex>(
                placeholder,
                new Regex(pattern, RegexOptions.Multiline | RegexOptions.CultureInvariant));
        }

        /// <summary>
        /// Lines longer than PrintWidth are cut into chunks of exactly that many characters, with
        /// no regard for word boundaries. Every output line, including the last, ends with
        /// Environment.NewLine.
        /// </summary>
        private string WrapLines(string text)
        {
            var builder = new StringBuilder();
            int capacity = m_preferences.PrintWidth;
            foreach (string line in text.Replace("\r", "").Split(new[] { "\n" }, System.StringSplitOptions.None))
            {
                if (capacity >= line.Length)
                {
                    builder.AppendLine(line);
                }
                else
                {
                    // Float division with ceiling counts the chunks: width 10 and a 23-character
                    // line give 3 parts of 10, 10 and 3 characters.
                    int parts = (int)Math.Ceiling(line.Length / (capacity * 1f));
                    for (int i = 0; i < parts; i++)
                    {
                        int start = i * capacity;
                        int length = i == parts - 1 ? line.Length - start : capacity;
                        builder.AppendLine(line.Substring(start, length));
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Each item is inserted at the front, so the last item on the receipt prints first. VAT
        /// payers also see the rate's display text, and each line ends with a newline.
        /// </summary>
        private string BuildItems()
        {
            var items = new StringBuilder();
            foreach (var item in m_receipt.Items)
            {
                if (m_preferences.IsVatPayer)
                {
                    string vat = item.VatRate.ToDisplayString();
                    items.Insert(0, Format("{0}x {1} {2}  {3:0.00} Kč{4}",
                        item.Quantity, item.Name, vat, item.UnitPrice, Environment.NewLine));
                }
                else
                {
                    items.Insert(0, Format("{0}x {1}  {2:0.00} Kč{3}",
                        item.Quantity, item.Name, item.UnitPrice, Environment.NewLine));
                }
            }
            return items.ToString();
        }

        /// <summary>
        /// On a refund, amounts print as absolute values. Methods whose print text is null are
        /// skipped, and lines are joined without a trailing newline. With no printable payments the
        /// result is empty, which removes the $UHRADA$ line.
        /// </summary>
        private string BuildPayments()
        {
            bool isRefund = m_receipt.IsRefund;
            return string.Join(Environment.NewLine, m_receipt.Payments
                .Select(payment => new
                {
                    Amount = isRefund ? Math.Abs(payment.Amount) : payment.Amount,
                    PrintText = PaymentMethodInfo.Get(payment.Method).GetPrintText(isRefund),
                })
                .Where(payment => payment.PrintText != null)
                .Select(payment => Format("{0}: {1:0.00} Kč", payment.PrintText, payment.Amount)));
        }

        /// <summary>
        /// Every number and date in the output is formatted with the application's Czech culture
        /// instead of the current thread culture.
        /// </summary>
        private static string Format(string format, params object[] args)
        {
            return string.Format(AppCulture.Czech, format, args);
        }
    }
}
