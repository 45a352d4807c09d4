/*
 * Builds the WHERE fragment and its parameters for journal queries over receipts aliased r, with
 * delivery subqueries aliased d. ForReceipts first adds receipt column conditions, then the text
 * search, then delivery status and data filters, and Where joins them all with AND. Every value
 * goes through Add, which names parameters @q0, @q1 and so on from the current count, so names
 * stay unique within one instance. Delivery stores receive Add as a callback, so their fragments
 * share the same parameter list. CopyParameters provides fresh parameter objects for running the
 * same condition in a second command.
 */
namespace WelreNex.MikroKasa.Storage.Sqlite
{
	using System;
	using System.Collections.Generic;
	using System.Data.SQLite;
	using System.Linq;
	using System.Text;
	using WelreNex.MikroKasa.Contracts;

	/// <summary>
	/// Složená SQL podmínka dotazu do deníku.
	/// Hodnoty jdou výhradně do parametrů; text SQL obsahuje jen pevně dané rozhodovací podmínky a názvy parametrů.
	/// </summary>
	internal sealed class JournalQuerySql
	{
		/// <summary>
		/// Statuses counted as not yet sent by the Unsent and UnsentBeforeSince filters.
		/// </summary>
		private static readonly DeliveryStatus[] s_unsentStatuses = { DeliveryStatus.Queued, DeliveryStatus.Failed, DeliveryStatus.Sending };
		private const char LIKE_ESCAPE = '\\';

		/// <summary>
		/// Joined with AND by Where; an empty list gives "1 = 1".
		/// </summary>
		private readonly List<string> m_conditions = new List<string>();
		public List<SQLiteParameter> Parameters { get; } = new List<SQLiteParameter>();

		/// <summary>SQL fragment bez klíčového slova WHERE.</summary>
		public string Where => m_conditions.Count == 0 ? "1 = 1" : string.Join(" AND ", m_conditions);

		/// <summary>Kopie parametrů pro další SQLiteCommand; ADO.NET neumožňuje používat jednu instanci ve více příkazech.</summary>
		public SQLiteParameter[] CopyParameters()
		{
			var result = new SQLiteParameter[Parameters.Count];
			for (var i = 0; i < result.Length; i++)
				result[i] = new SQLiteParameter(Parameters[i].ParameterName, Parameters[i].Value);

			return result;
		}

		/// <summary>
		/// Převádí logický dotaz na podmínku pokladničních dokladů. Stavové
		/// a datové filtry větví se vyhodnocují ve spojené EXISTS skupině.
		/// </summary>
		public static JournalQuerySql ForReceipts(JournalQuery query, IDeliveryDataStore store, IEnumerable<IDeliveryDataStore> searchStores = null)
		{
			var sql = CreateWithReceiptConditions(query);
			string target = null;
			// The target parameter is added lazily, at most once, and is shared by both branch
			// uses. When no branch is built, it is never added.
			string CurrentTarget() => target ?? (target = sql.Add(SqliteValues.FromEnum(query.DeliveryTarget)));
			string Branch() => "SELECT 1 FROM Delivery d WHERE d.ReceiptId = r.Id AND d.Target = " + CurrentTarget();

			// Without explicit search stores, only the given store is searched, or none when store
			// is null.
			sql.AddSearch(query, searchStores ?? (store == null ? new IDeliveryDataStore[0] : new[] { store }));

			if (query.DeliveryFilter == DeliveryFilter.WithoutDelivery)
				sql.m_conditions.Add("NOT EXISTS (" + Branch() + ")");

			var branchConditions = new List<string>();
			// All and WithoutDelivery add no status condition inside the branch.
			if (query.DeliveryFilter != DeliveryFilter.All && query.DeliveryFilter != DeliveryFilter.WithoutDelivery)
				branchConditions.Add(sql.GetStatusCondition(query.DeliveryFilter, query.OverdueBefore));

			if (query.DataFilter != null)
				branchConditions.Add(sql.GetDataFilterCondition(query, store));

			// Status and data filter share one EXISTS, so both must hold for the same delivery row
			// of the target.
			if (branchConditions.Count > 0)
				sql.m_conditions.Add("EXISTS (" + Branch() + " AND " + string.Join(" AND ", branchConditions) + ")");

			return sql;
		}

		private string GetDataFilterCondition(JournalQuery query, IDeliveryDataStore store)
		{
			// Throws when there is no store or the store does not recognise the filter type,
			// instead of silently ignoring the filter.
			var condition = store == null ? null : store.GetFilterSql(query.DataFilter, Add);
			if (condition == null)
				throw new ArgumentException(string.Format("Filtr {0} deník pro cíl {1} nezná.", query.DataFilter.GetType().Name, query.DeliveryTarget), nameof(query));

			return condition;
		}

		public string Add(object value)
		{
			var parameter = "@q" + Parameters.Count;
			Parameters.Add(new SQLiteParameter(parameter, value ?? DBNull.Value));
			return parameter;
		}

		/// <summary>
		/// Wraps the text in % for substring matching and escapes %, _ and the backslash: "10%_x"
		/// becomes "%10\%\_x%".
		/// </summary>
		public static string ToLikePattern(string text)
		{
			var result = new StringBuilder("%");
			foreach (var character in text)
			{
				if (character == '%' || character == '_' || character == LIKE_ESCAPE)
					result.Append(LIKE_ESCAPE);

				result.Append(character);
			}

			return result.Append('%').ToString();
		}

		private static JournalQuerySql CreateWithReceiptConditions(JournalQuery query)
		{
			// A negative limit is rejected here, although the limit itself is not used in this
			// fragment.
			if (query.Limit < 0)
				throw new ArgumentOutOfRangeException(nameof(query), "Limit řádků nesmí být záporný.");

			var sql = new JournalQuerySql();

			// From is inclusive and To is exclusive, giving a half-open issue range. RecordedAfter
			// is exclusive and RecordedUntil is inclusive.
			if (query.From != null)
				sql.m_conditions.Add("r.IssuedAt >= " + sql.Add(SqliteValues.FromDateTime(query.From.Value)));

			if (query.To != null)
				sql.m_conditions.Add("r.IssuedAt < " + sql.Add(SqliteValues.FromDateTime(query.To.Value)));

			if (query.RecordedAfter != null)
				sql.m_conditions.Add("r.CreatedAt > " + sql.Add(SqliteValues.FromDateTime(query.RecordedAfter.Value)));

			if (query.RecordedUntil != null)
				sql.m_conditions.Add("r.CreatedAt <= " + sql.Add(SqliteValues.FromDateTime(query.RecordedUntil.Value)));

			if (query.Source != null)
				sql.m_conditions.Add("r.Source = " + sql.Add(SqliteValues.FromEnum(query.Source.Value)));

			if (query.PaymentMethod != null)
				sql.m_conditions.Add(sql.GetPaymentCondition(query.PaymentMethod.Value));

			return sql;
		}

		private string GetPaymentCondition(PaymentMethod method)
		{
			var parameter = Add(SqliteValues.FromEnum(method));
			// For Mixed, a receipt matches when none of its payments has a method other than
			// Mixed, which includes receipts with no payment rows. Other methods need at least one
			// payment with that method.
			return method == PaymentMethod.Mixed
				? "NOT EXISTS (SELECT 1 FROM ReceiptPayment p WHERE p.ReceiptId = r.Id AND p.Method <> " + parameter + ")"
				: "EXISTS (SELECT 1 FROM ReceiptPayment p WHERE p.ReceiptId = r.Id AND p.Method = " + parameter + ")";
		}

		private void AddSearch(JournalQuery query, IEnumerable<IDeliveryDataStore> stores)
		{
			// Blank or whitespace-only text adds no condition. Otherwise the OR group is added, or
			// "0 = 1" when no field applies, which matches no receipt.
			var text = (query.SearchText ?? "").Trim();
			if (text.Length == 0)
				return;

			var compactText = text.Replace(" ", "");
			var field = query.SearchField;
			var conditions = new List<string>();
			string pattern = null;
			string compactPattern = null;

			// Both patterns are added as parameters at most once and reused by every column that
			// needs them. Compact columns strip spaces from both the column and the search text.
			void AppendReceiptCondition(JournalSearchField columnField, string column, bool compact)
			{
				if (field == JournalSearchField.Any || field == columnField)
					conditions.Add(compact
						? "REPLACE(" + column + ", ' ', '') LIKE " + (compactPattern ?? (compactPattern = Add(ToLikePattern(compactText)))) + " ESCAPE '" + LIKE_ESCAPE + "'"
						: column + " LIKE " + (pattern ?? (pattern = Add(ToLikePattern(text)))) + " ESCAPE '" + LIKE_ESCAPE + "'");
			}

			AppendReceiptCondition(JournalSearchField.Number, "r.Number", false);
			AppendReceiptCondition(JournalSearchField.ExternalId, "r.ExternalId", false);
			AppendReceiptCondition(JournalSearchField.TaxId, "r.TaxIdNumber", true);
			AppendReceiptCondition(JournalSearchField.Eic, "r.Eic", true);
			AppendReceiptCondition(JournalSearchField.BusinessId, "r.BusinessId", false);
			AppendReceiptCondition(JournalSearchField.CashRegisterId, "r.CashRegisterId", false);

			// Stores are ordered by Target, so the parameter numbering is the same for the same
			// input. Each store gets fresh patterns and adds its own parameters.
			foreach (var store in stores.Where(store => store != null).OrderBy(store => store.Target))
			{
				var condition = store.GetSearchSql(field, ToLikePattern(text), ToLikePattern(compactText), Add);
				if (condition != null)
					conditions.Add("EXISTS (SELECT 1 FROM Delivery d WHERE d.ReceiptId = r.Id AND d.Target = " + Add(SqliteValues.FromEnum(store.Target)) + " AND " + condition + ")");
			}

			m_conditions.Add(conditions.Count == 0 ? "0 = 1" : "(" + string.Join(" OR ", conditions) + ")");
		}

		private string GetStatusCondition(DeliveryFilter filter, DateTime? overdueBefore)
		{
			switch (filter)
			{
				case DeliveryFilter.Queued:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Queued));
				case DeliveryFilter.Failed:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Failed));
				case DeliveryFilter.Sending:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Sending));
				case DeliveryFilter.Sent:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Sent));
				case DeliveryFilter.Acknowledged:
					return "d.Status = " + Add(SqliteValues.FromEnum(DeliveryStatus.Acknowledged));
				case DeliveryFilter.Unsent:
					return GetUnsentCondition();
				case DeliveryFilter.UnsentBeforeSince:
					// Without a cutoff instant, this filter matches nothing.
					if (overdueBefore == null)
						return "0 = 1";

					var instant = overdueBefore.Value;
					// The cutoff is inclusive: deliveries created exactly at the instant count as
					// overdue.
					return GetUnsentCondition() + " AND d.CreatedAt <= " + Add(SqliteValues.FromDateTime(instant));
				case DeliveryFilter.Warnings:
					return "d.Warning IS NOT NULL";
				default:
					// All and WithoutDelivery would land here, but ForReceipts never passes them.
					throw new ArgumentOutOfRangeException(nameof(filter), filter, null);
			}
		}

		private string GetUnsentCondition()
		{
			var parameters = new List<string>();
			foreach (var status in s_unsentStatuses)
			{
				parameters.Add(Add(SqliteValues.FromEnum(status)));
			}

			return "d.Status IN (" + string.Join(", ", parameters) + ")";
		}
	}
}
