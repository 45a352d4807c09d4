/*
 * Builds a SPAYD payment string by appending the fixed header, the account, the amount and the CZK
 * currency, then the optional reference, recipient name, message, variable symbol and specific
 * symbol, in that order. Each field is written as "KEY:value*" through TEMPLATE, and an optional
 * field whose value ends up empty is left out entirely. The static Build creates a short-lived
 * instance that holds the model and message for the per-field methods.
 */
using System.Text;
using WelreNex.MikroKasa.Extensions;

namespace WelreNex.MikroKasa.Model
{
    /// <summary>
    /// Sestaví řetězec s platebními údaji ve formátu SPAYD 1.0 (Short Payment Descriptor).
    /// </summary>
    public sealed class SpaydBuilder
    {
        private const string BEGIN = "SPD*1.0*";
        private const string ACC = "ACC:";
        private const string AM = "AM:";
        private const string CC = "CC:CZK*";
        private const string RF = "RF:";
        private const string RN = "RN:";
        private const string MSG = "MSG:";
        private const string VS = "X-VS:";
        private const string SS = "X-SS:";

        /// <summary>
        /// These are the length limits applied to the fields below. They are public so callers can
        /// limit input to the same lengths.
        /// </summary>
        public const int MAX_RF_LENGTH = 16;
        public const int MAX_RN_LENGTH = 35;
        public const int MAX_MSG_LENGTH = 60;
        public const int MAX_VS_LENGTH = 10;
        public const int MAX_SS_LENGTH = 10;
        /// <summary>
        /// Every field ends with '*', so the output always ends with a '*'. For example, key
        /// "X-VS:" with value "12345" gives "X-VS:12345*".
        /// </summary>
        private const string TEMPLATE = "{0}{1}*";

        private readonly SpaydModel m_model;
        private readonly string m_message;

        private SpaydBuilder( SpaydModel model, string message )
        {
            m_model = model;
            // A null message becomes empty, so BuildMsg can call the extension on it and the MSG
            // field is then omitted.
            m_message = message ?? string.Empty;
        }

        /// <summary>
        /// The model is used without a null check; BuildAcc is the first method to read it.
        /// </summary>
        public static string Build( SpaydModel model, string message )
        {
            return new SpaydBuilder( model, message ).Build();
        }

        private string Build()
        {
            // The order of Append calls is the field order in the output. ACC, AM and CC are
            // always present; the rest may be empty.
            var sb = new StringBuilder()
                .Append( BEGIN )
                .Append( BuildAcc() )
                .Append( BuildAm() )
                .Append( CC )
                .Append( BuildRf() )
                .Append( BuildRn() )
                .Append( BuildMsg() )
                .Append( BuildVs() )
                .Append( BuildSs() );
            return sb.ToString();
        }

        private string BuildAcc()
        {
            string iban = PreferenceValidator.NormalizeIban( m_model.Iban );
            // The SWIFT code is joined to the IBAN with '+' only when it is not blank. Spaces are
            // then removed from the combined value.
            if ( !string.IsNullOrWhiteSpace( m_model.Swift ) )
                iban = $"{iban}+{m_model.Swift}";
            return string.Format( TEMPLATE, ACC, iban.ToSpaydWithoutSpaces() );
        }

        /// <summary>
        /// AM is always emitted, including for a zero price.
        /// </summary>
        private string BuildAm() => string.Format( TEMPLATE, AM, m_model.TotalPrice.ToSpayd() );

        /// <summary>
        /// RF and X-VS both come from VariableSymbol but are cut to different limits. For a
        /// 12-character value, RF keeps all 12 and X-VS keeps the last 10.
        /// </summary>
        private string BuildRf() => BuildOptional( RF, TakeLastDigits( m_model.VariableSymbol, MAX_RF_LENGTH ) );

        private string BuildRn() => BuildOptional( RN, ( m_model.Name ?? string.Empty ).ToSpayd( MAX_RN_LENGTH ) );

        private string BuildMsg() => BuildOptional( MSG, m_message.ToSpayd( MAX_MSG_LENGTH ) );

        private string BuildVs() => BuildOptional( VS, TakeLastDigits( m_model.VariableSymbol, MAX_VS_LENGTH ) );

        private string BuildSs()
        {
            string value = ( m_model.SpecificSymbol ?? string.Empty ).ToSpaydWithoutChars();
            // Unlike the variable symbol, a specific symbol longer than 10 characters is not
            // shortened; the field is dropped.
            return BuildOptional( SS, value.Length <= MAX_SS_LENGTH ? value : string.Empty );
        }

        private static string TakeLastDigits( string value, int maxLength )
        {
            string digits = ( value ?? string.Empty ).ToSpaydWithoutChars();
            // The tail is kept, not the head: "123456789012" with maxLength 10 becomes
            // "3456789012".
            return digits.Length <= maxLength ? digits : digits.Substring( digits.Length - maxLength );
        }

        private static string BuildOptional( string key, string value )
        {
            return string.IsNullOrEmpty( value ) ? string.Empty : string.Format( TEMPLATE, key, value );
        }
    }
}
