/*
 * Builds a SPAYD payment string for a QR code from a SpaydModel and a message. The static Build
 * creates a one-shot instance and joins the fields in a fixed order: header, account, amount,
 * currency, then the optional fields. Each field is written as KEY:value* through TEMPLATE, and
 * optional fields are left out when empty. Values are cleaned with the ToSpayd extension methods.
 */
using System.Text;
using WelreNex.MikroKasa.Extensions;

namespace WelreNex.MikroKasa.Model
{

    /// <summary>
    /// Sestaví text QR platby podle specifikace SPAYD.
    /// </summary>
    public sealed class SpaydBuilder
    {
        public const int MAX_RF_LENGTH = 16;
        public const int MAX_RN_LENGTH = 35;
        public const int MAX_MSG_LENGTH = 60;
        public const int MAX_VS_LENGTH = 10;
        public const int MAX_SS_LENGTH = 10;

        public static string Build(SpaydModel model, string message)
        {
            var builder = new SpaydBuilder(model, message);
            return builder.Build();
        }

        private SpaydBuilder(SpaydModel model, string message)
        {
            m_model = model;
            m_message = message ?? string.Empty;
        }

        private string Build()
        {
            return new StringBuilder()
                .Append(BEGIN)
                .Append(BuildAcc())
                .Append(BuildAm())
                .Append(CC)
                .Append(BuildRf())
                .Append(BuildRn())
                .Append(BuildMsg())
                .Append(BuildVs())
                .Append(BuildSs())
                .ToString();
        }

        private string BuildAcc()
        {
            // The IBAN is normalized first, a non-blank SWIFT is appended after "+", and then
            // spaces are removed from the combined value.
            string accValue = PreferenceValidator.NormalizeIban(m_model.Iban);
            if (!string.IsNullOrWhiteSpace(m_model.Swift))
            {
                accValue += "+" + m_model.Swift;
            }
            return string.Format(TEMPLATE, ACC, accValue.ToSpaydWithoutSpaces());
        }

        private string BuildAm()
        {
            // The amount, and the CZK currency after it, are written for every model, including
            // one with a zero total.
            return string.Format(TEMPLATE, AM, m_model.TotalPrice.ToSpayd());
        }

        private string BuildRf()
        {
            // The reference field is also taken from the variable symbol, keeping at most its last
            // 16 characters after cleanup.
            return BuildOptional(RF, TakeLastDigits(m_model.VariableSymbol, MAX_RF_LENGTH));
        }

        private string BuildRn()
        {
            return BuildOptional(RN, (m_model.Name ?? string.Empty).ToSpayd(MAX_RN_LENGTH));
        }

        private string BuildMsg()
        {
            return BuildOptional(MSG, m_message.ToSpayd(MAX_MSG_LENGTH));
        }

        private string BuildVs()
        {
            return BuildOptional(VS, TakeLastDigits(m_model.VariableSymbol, 10));
        }

        private string BuildSs()
        {
            string specificSymbol = (m_model.SpecificSymbol ?? string.Empty).ToSpaydWithoutChars();
            // A specific symbol longer than 10 characters is dropped entirely rather than
            // shortened.
            return BuildOptional(SS, specificSymbol.Length <= 10 ? specificSymbol : string.Empty);
        }

        /// <summary>
        /// After ToSpaydWithoutChars, a value longer than maxLength keeps its last maxLength
        /// characters, e.g. "123456789012" with a limit of 10 gives "3456789012".
        /// </summary>
        private static string TakeLastDigits(string value, int maxLength)
        {
            string digits = (value ?? string.Empty).ToSpaydWithoutChars();
            return digits.Length > maxLength ? digits.Substring(digits.Length - maxLength) : digits;
        }

        private static string BuildOptional(string key, string value)
        {
            // A null or empty value omits the key as well.
            return string.IsNullOrEmpty(value) ? string.Empty : string.Format(TEMPLATE, key, value);
        }

        /// <summary>
        /// BEGIN and CC already end with "*"; every other key gets its "*" from TEMPLATE.
        /// </summary>
        private const string BEGIN = "SPD*1.0*";
        private const string ACC = "ACC:";
        private const string AM = "AM:";
        private const string CC = "CC:CZK*";
        private const string RF = "RF:";
        private const string RN = "RN:";
        private const string MSG = "MSG:";
        private const string VS = "X-VS:";
        private const string SS = "X-SS:";
        private const string TEMPLATE = "{0}{1}*";

        private readonly SpaydModel m_model;
        private readonly string m_message;
    }
}
