/*
 * Declares a contract, one per delivery target, for storing delivery data alongside a receipt,
 * keyed by receipt id, within the caller's SQLite connection and transaction. Implementations also
 * contribute SQL fragments to journal filter and search queries.
 */
using System;
using System.Data.SQLite;
using WelreNex.MikroKasa.Contracts;

namespace WelreNex.MikroKasa.Storage.Sqlite
{
    public interface IDeliveryDataStore
    {
        DeliveryTarget Target { get; }
        void Insert(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId, DeliveryData data);
        DeliveryData Load(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId);
        void Update(SQLiteConnection connection, SQLiteTransaction transaction, Guid receiptId, DeliveryData data);
        /// <summary>
        /// Values reach the SQL only through addParameter, which takes each value and returns the
        /// text placed in the returned fragment.
        /// </summary>
        string GetFilterSql(DeliveryDataFilter filter, Func<object, string> addParameter);
        string GetSearchSql(JournalSearchField field, string pattern, string compactPattern, Func<object, string> addParameter);
    }
}
