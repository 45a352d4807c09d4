/*
 * Converts .NET values to and from the text and integer forms used in SQLite columns, always in
 * invariant culture so stored text does not depend on machine settings. The From methods produce
 * the text to store, and the To methods parse it back. Nullable overloads map null to null in both
 * directions, and the Get methods read typed values from a data record.
 */
using System;
using System.Data;
using System.Globalization;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
    internal static class SqliteValues
    {
        /// <summary>
        /// Fixed width with seven fractional digits, so a value keeps its full tick precision. The
        /// format has no offset, and parsed values come back with DateTimeKind.Unspecified.
        /// </summary>
        private const string DATE_TIME_FORMAT = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

        public static string FromDecimal(decimal value)
        {
            // Decimal keeps its scale, so 1234.50m is stored as "1234.50". The decimal point is
            // always '.', with no group separators.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string FromDecimal(decimal? value)
        {
            if (!value.HasValue) return null;
            return FromDecimal(value.Value);
        }

        public static decimal ToDecimal(string value)
        {
            // NumberStyles.Number also accepts a leading sign, surrounding whitespace and ','
            // group separators.
            return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        public static decimal? ToNullableDecimal(string value)
        {
            if (value == null) return null;
            return ToDecimal(value);
        }

        public static string FromDateTime(DateTime value)
        {
            return value.ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDateTime(string value)
        {
            return DateTime.ParseExact(value, DATE_TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        public static DateTime? ToNullableDateTime(string value)
        {
            if (value == null) return null;
            return ToDateTime(value);
        }

        public static string FromDateTimeOffset(DateTimeOffset value)
        {
            // zzz writes the offset as, for example, "+01:00", so the offset survives the round
            // trip.
            return value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
        }

        public static string FromDateTimeOffset(DateTimeOffset? value)
        {
            if (!value.HasValue) return null;
            return FromDateTimeOffset(value.Value);
        }

        public static DateTimeOffset ToDateTimeOffset(string value)
        {
            return DateTimeOffset.ParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
        }

        public static DateTimeOffset? ToNullableDateTimeOffset(string value)
        {
            if (value == null) return null;
            return ToDateTimeOffset(value);
        }

        public static bool? GetNullableBool(IDataRecord record, string column)
        {
            object value = record[column];
            if (value is DBNull) return null;
            // Any nonzero integer reads as true. A DBNull column becomes null instead of an
            // exception.
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0L;
        }

        public static int? GetNullableInt(IDataRecord record, string column)
        {
            object value = record[column];
            if (value is DBNull) return null;
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static string FromGuid(Guid value)
        {
            // Format "D" is 36 characters with hyphens and no braces, and ToGuid accepts only that
            // form.
            return value.ToString("D");
        }

        public static Guid ToGuid(string value)
        {
            return Guid.ParseExact(value, "D");
        }

        public static string FromEnum<T>(T value) where T : struct
        {
            return value.ToString();
        }

        public static T ToEnum<T>(string value) where T : struct
        {
            T result;
            // TryParse also accepts numeric strings such as "99" and comma-joined names. IsDefined
            // rejects a result that is not a single declared member, so unknown text or numbers
            // throw FormatException. Null text also throws.
            if (!Enum.TryParse<T>(value, false, out result) || !Enum.IsDefined(typeof(T), result))
                throw new FormatException(
                    "Neznámá hodnota „" + value + "“ výčtu " + typeof(T).Name + " v seznamu tržeb.");
            return result;
        }

        public static T? ToNullableEnum<T>(string value) where T : struct
        {
            if (value == null) return null;
            return ToEnum<T>(value);
        }

        public static string GetText(IDataRecord record, string column)
        {
            object value = record[column];
            return value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool GetBool(IDataRecord record, string column)
        {
            // Unlike GetNullableBool, there is no DBNull check here, so a NULL column makes
            // Convert throw.
            return Convert.ToInt64(record[column], CultureInfo.InvariantCulture) != 0L;
        }

        public static int GetInt(IDataRecord record, string column)
        {
            return Convert.ToInt32(record[column], CultureInfo.InvariantCulture);
        }
    }
}
