/*
 * Builds the WHERE clause and numbered parameters for a journal query over receipts aliased r,
 * collecting each filter as one condition and joining them with AND. ForReceipts adds
 * receipt-column conditions first, then a text search, then delivery conditions as EXISTS or NOT
 * EXISTS subqueries on Delivery aliased d. Every value goes through Add, which names parameters by
 * their position in Parameters, so the text from Where and the parameter list must be used
 * together. Delivery stores write their own SQL fragments and register values through the same Add
 * callback, so all names share one numbering.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
	/// <summary>
	/// Parametrizované SQL pro filtry deníku z pohledu dokladu.
	/// EXISTS podmínky nemění počet řádků dokladů.
	/// </summary>
	internal sealed class JournalQuerySql
	{
		/// <summary>
		/// ToLikePattern escapes with this character, while the SQL strings write ESCAPE '\\'
		/// literally, so both must be changed together.
		/// </summary>
		const char LIKE_ESCAPE = '\\';

		readonly List<string> m_conditions = new List<string>();

		/// <summary>
		/// With no conditions, "1 = 1" still gives a valid WHERE clause.
		/// </summary>
		public string Where => m_conditions.Count == 0 ? "1 = 1" : string.Join(" AND ", m_conditions);
		public List<SQLiteParameter> Parameters { get; } = new List<SQLiteParameter>();

		/// <summary>
		/// Builds new parameter objects with the same names and values and leaves Parameters
		/// unchanged.
		/// </summary>
		public SQLiteParameter[] CopyParameters()
		{
			var result = new SQLiteParameter[Parameters.Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = new SQLiteParameter(Parameters[i].ParameterName, Parameters[i].Value);
			return result;
		}

		/// <summary>
		/// Statuses that both the Unsent and Overdue filters treat as not yet sent.
		/// </summary>
		static readonly DeliveryStatus[] s_unsentStatuses =
		{
			DeliveryStatus.Pending, DeliveryStatus.ActionRequired, DeliveryStatus.Failed
		};

		public static JournalQuerySql ForReceipts(JournalQuery query, IDeliveryDataStore store,
			IEnumerable<IDeliveryDataStore> searchStores = null)
		{
			var sql = CreateWithReceiptConditions(query);
			string targetSql = null;
			// Adds the target parameter lazily, at most once and only if a delivery condition
			// needs it, so the NOT EXISTS and EXISTS clauses share one name.
			string Target() => targetSql ?? (targetSql = sql.Add(SqliteValues.FromEnum(query.DeliveryTarget)));

			// If searchStores is null, only the given store is searched, or no store if that is
			// null too.
			sql.AddSearch(query, searchStores ?? (store == null
				? Enumerable.Empty<IDeliveryDataStore>() : new[] { store }));

			if (query.DeliveryFilter == DeliveryFilter.NoDelivery)
				sql.m_conditions.Add("NOT EXISTS (SELECT 1 FROM Delivery d WHERE d.ReceiptId = r.Id AND d.Target = " + Target() + ")");

			var deliveryConditions = new List<string>();
			if (query.DeliveryFilter != DeliveryFilter.All &&
				query.DeliveryFilter != DeliveryFilter.NoDelivery)
				deliveryConditions.Add(sql.GetStatusCondition(query.DeliveryFilter, query.OverdueBefore));
			if (query.DataFilter != null)
				deliveryConditions.Add(sql.GetDataFilterCondition(query, store));
			// Status and data-filter conditions sit in one EXISTS, so they must hold on the same
			// delivery row for the target, not on different rows.
			if (deliveryConditions.Count > 0) sql.m_conditions.Add("EXISTS (" +
				"SELECT 1 FROM Delivery d WHERE d.ReceiptId = r.Id AND d.Target = " + Target() +
				" AND " + string.Join(" AND ", deliveryConditions) + ")");
			return sql;
		}

		string GetDataFilterCondition(JournalQuery query, IDeliveryDataStore store)
		{
			var sql = store?.GetFilterSql(query.DataFilter, Add);
			if (sql == null) throw new ArgumentException(string.Format(
				"Filtr {0} deník pro cíl {1} nezná.", query.DataFilter.GetType().Name,
				query.DeliveryTarget), "query");
			return sql;
		}

		static JournalQuerySql CreateWithReceiptConditions(JournalQuery query)
		{
			if (query.Limit < 0) throw new ArgumentOutOfRangeException("query", "Limit řádků nesmí být záporný.");
			var sql = new JournalQuerySql();
			// From is inclusive and To exclusive, while RecordedAfter is exclusive and
			// RecordedUntil inclusive.
			if (query.From != null) sql.m_conditions.Add("r.IssuedAt >= " + sql.Add(SqliteValues.FromDateTime(query.From.Value)));
			if (query.To != null) sql.m_conditions.Add("r.IssuedAt < " + sql.Add(SqliteValues.FromDateTime(query.To.Value)));
			if (query.RecordedAfter != null) sql.m_conditions.Add("r.CreatedAt > " + sql.Add(SqliteValues.FromDateTime(query.RecordedAfter.Value)));
			if (query.RecordedUntil != null) sql.m_conditions.Add("r.CreatedAt <= " + sql.Add(SqliteValues.FromDateTime(query.RecordedUntil.Value)));
			if (query.Source != null) sql.m_conditions.Add("r.Source = " + sql.Add(SqliteValues.FromEnum(query.Source.Value)));
			if (query.PaymentMethod != null) sql.m_conditions.Add(sql.GetPaymentCondition(query.PaymentMethod.Value));
			return sql;
		}

		/// <summary>
		/// For None, a receipt matches when no payment has another method, which includes a
		/// receipt with no payment rows. For other methods, at least one payment must use that
		/// method.
		/// </summary>
		string GetPaymentCondition(PaymentMethod method)
		{
			string methodSql = Add(SqliteValues.FromEnum(method));
			return method == PaymentMethod.None
				? "NOT EXISTS (SELECT 1 FROM ReceiptPayment p WHERE p.ReceiptId = r.Id AND p.Method <> " + methodSql + ")"
				: "EXISTS (SELECT 1 FROM ReceiptPayment p WHERE p.ReceiptId = r.Id AND p.Method = " + methodSql + ")";
		}

		public string Add(object value)
		{
			string name = "@q" + Parameters.Count.ToString();
			Parameters.Add(new SQLiteParameter(name, value ?? DBNull.Value));
			return name;
		}

		/// <summary>
		/// Wraps the text in % for a substring match and escapes %, _ and the escape character, so
		/// "10%_a" becomes "%10\%\_a%".
		/// </summary>
		public static string ToLikePattern(string text)
		{
			var result = new StringBuilder("%");
			foreach (char c in text)
			{
				if (c == '%' || c == '_' || c == LIKE_ESCAPE) result.Append(LIKE_ESCAPE);
				result.Append(c);
			}
			return result.Append('%').ToString();
		}

		void AddSearch(JournalQuery query, IEnumerable<IDeliveryDataStore> stores)
		{
			// Blank or whitespace-only search text adds no condition at all.
			var text = (query.SearchText ?? "").Trim();
			if (text.Length == 0) return;
			// Only spaces are removed; the compact pattern is matched against columns that REPLACE
			// also strips of spaces, so "CZ 123" finds "CZ123".
			var compactText = text.Replace(" ", "");
			var field = query.SearchField;
			var conditions = new List<string>();
			string pattern = null, compactPattern = null;
			// Adds a LIKE when the field is All or this column; each pattern parameter is created
			// on first use and shared by later columns.
			void Ordinary(JournalSearchField columnField, string column, bool compact)
			{
				if (field == JournalSearchField.All || field == columnField)
					conditions.Add(compact
						? "REPLACE(" + column + ", ' ', '') LIKE " + (compactPattern ?? (compactPattern = Add(ToLikePattern(compactText)))) + " ESCAPE '\\'"
						: column + " LIKE " + (pattern ?? (pattern = Add(ToLikePattern(text)))) + " ESCAPE '\\'");
			}
			Ordinary(JournalSearchField.Number, "r.Number", false);
			Ordinary(JournalSearchField.ExternalId, "r.ExternalId", false);
			Ordinary(JournalSearchField.TaxIdNumber, "r.TaxIdNumber", true);
			Ordinary(JournalSearchField.Eic, "r.Eic", true);
			Ordinary(JournalSearchField.BusinessId, "r.BusinessId", false);
			Ordinary(JournalSearchField.CashRegisterId, "r.CashRegisterId", false);
			// Stores are ordered by Target so parameter numbering does not depend on input order;
			// a store returning null for this field is skipped.
			foreach (var store in stores.Where(store => store != null).OrderBy(store => store.Target))
			{
				var sql = store.GetSearchSql(field, ToLikePattern(text), ToLikePattern(compactText), Add);
				if (sql == null) continue;
				string targetSql = Add(SqliteValues.FromEnum(store.Target));
				conditions.Add("EXISTS (SELECT 1 FROM Delivery d WHERE d.ReceiptId = r.Id AND d.Target = " + targetSql + " AND " + sql + ")");
			}
			// Conditions are joined with OR; if none apply to the chosen field, "0 = 1" makes the
			// search match nothing rather than everything.
			m_conditions.Add(conditions.Count == 0 ? "0 = 1" : "(" + string.Join(" OR ", conditions) + ")");
		}

		string GetStatusCondition(DeliveryFilter filter, DateTime? overdueBefore)
		{
			switch (filter)
			{
				case DeliveryFilter.Delivered:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Delivered));
				case DeliveryFilter.Pending:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Pending));
				case DeliveryFilter.ActionRequired:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.ActionRequired));
				case DeliveryFilter.Failed:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Failed));
				case DeliveryFilter.Dismissed:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Dismissed));
				case DeliveryFilter.Unsent:
					return GetUnsentCondition();
				case DeliveryFilter.Overdue:
					// Overdue without a cutoff matches nothing; otherwise the row must be unsent
					// and created at or before the cutoff.
					return overdueBefore == null
						? "0 = 1"
						: GetUnsentCondition() + " AND d.CreatedAt <= " + Add(SqliteValues.FromDateTime(overdueBefore.Value));
				case DeliveryFilter.WithWarning:
					return "d.Warning IS NOT NULL";
				default:
					throw new ArgumentOutOfRangeException("filter", filter, null);
			}
		}

		string GetUnsentCondition()
		{
			var parameters = new List<string>();
			foreach (
				var status in s_unsentStatuses)
			{
				parameters.Add(Add(SqliteValues.FromEnum(status)));
			}
			return "d.Status IN (" + string.Join(", ", parameters) + ")";
		}
	}
}
