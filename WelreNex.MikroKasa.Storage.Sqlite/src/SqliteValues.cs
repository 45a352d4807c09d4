/*
 * Converts between .NET values and the text or integer forms kept in SQLite columns. Numbers and
 * dates use the invariant culture, so stored text does not depend on the machine's locale. Each
 * From method has a To parser with the same fixed format. Nullable overloads map null to null both
 * ways, and the record getters read by column name.
 */
using System;
using System.Data;
using System.Globalization;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
    internal static class SqliteValues
    {
        /// <summary>
        /// Seven fractional digits keep full tick precision. No offset is written, so parsed values
        /// come back with Kind Unspecified.
        /// </summary>
        private const string DATE_TIME_FORMAT = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

        public static string FromDecimal(decimal value) => value.ToString(CultureInfo.InvariantCulture);

        public static string FromDecimal(decimal? value) => value.HasValue ? SqliteValues.FromDecimal(value.Value) : null;

        /// <summary>
        /// NumberStyles.Number allows a sign and thousands separators but no exponent. The scale
        /// survives a round trip: 12.50m is stored as "12.50" and parsed back as 12.50.
        /// </summary>
        public static decimal ToDecimal(string value) => decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);

        public static decimal? ToNullableDecimal(string value) => value != null ? SqliteValues.ToDecimal(value) : (decimal?)null;


        public static string FromDateTime(DateTime value) => value.ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture);

        public static DateTime ToDateTime(string value) => DateTime.ParseExact(value, DATE_TIME_FORMAT, CultureInfo.InvariantCulture);

        public static DateTime? ToNullableDateTime(string value) => value != null ? SqliteValues.ToDateTime(value) : (DateTime?)null;


        /// <summary>
        /// The zzz part stores the offset, such as "+01:00", so the parsed value keeps its original
        /// offset.
        /// </summary>
        public static string FromDateTimeOffset(DateTimeOffset value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);

        public static string FromDateTimeOffset(DateTimeOffset? value) => value.HasValue ? SqliteValues.FromDateTimeOffset(value.Value) : null;

        public static DateTimeOffset ToDateTimeOffset(string value) => DateTimeOffset.ParseExact(value, "yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);

        public static DateTimeOffset? ToNullableDateTimeOffset(string value) => value != null ? SqliteValues.ToDateTimeOffset(value) : (DateTimeOffset?)null;


        /// <summary>
        /// SQLite returns integers as Int64, so any non-zero value reads as true.
        /// </summary>
        public static bool? GetNullableBool(IDataRecord record, string column) => record[column] is DBNull ? (bool?)null : Convert.ToInt64(record[column], CultureInfo.InvariantCulture) != 0L;

        public static int? GetNullableInt(IDataRecord record, string column) => record[column] is DBNull ? (int?)null : Convert.ToInt32(record[column], CultureInfo.InvariantCulture);


        /// <summary>
        /// The "D" format is 36 characters with hyphens, and ToGuid accepts only that exact form.
        /// </summary>
        public static string FromGuid(Guid value) => value.ToString("D");

        public static Guid ToGuid(string value) => Guid.ParseExact(value, "D");


        public static string FromEnum<T>(T value) where T : struct => value.ToString();

        public static T ToEnum<T>(string value) where T : struct
        {
            // TryParse also accepts numeric text, so IsDefined is needed. For example, "7" parses
            // but is rejected unless 7 is a declared member. Name matching is case-sensitive.
            if (!Enum.TryParse(value, false, out T result) || !Enum.IsDefined(typeof(T), result))
                throw new FormatException($"Neznámá hodnota „{value}“ výčtu {typeof(T).Name} v seznamu tržeb.");

            return result;
        }

        public static T? ToNullableEnum<T>(string value) where T : struct => value != null ? ToEnum<T>(value) : (T?)null;


        public static string GetText(IDataRecord record, string column) => record[column] is DBNull ? null : Convert.ToString(record[column], CultureInfo.InvariantCulture);

        /// <summary>
        /// These getters expect a non-null column, since Convert throws on DBNull.
        /// </summary>
        public static bool GetBool(IDataRecord record, string column) => Convert.ToInt64(record[column], CultureInfo.InvariantCulture) != 0L;

        public static int GetInt(IDataRecord record, string column) => Convert.ToInt32(record[column], CultureInfo.InvariantCulture);
    }
}
