/*
 * Contract for a component that stores one kind of delivery data for a receipt: it inserts, loads
 * and updates that data inside the caller's SQLite connection and transaction, and builds SQL
 * fragments for filtering and searching.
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
        /// The returned SQL text is built by the implementation; values are passed to the
        /// addParameter callback, and the string it returns is what the fragment can use in place
        /// of the value.
        /// </summary>
        string GetFilterSql(DeliveryDataFilter filter, Func<object, string> addParameter);
        string GetSearchSql(JournalSearchField field, string pattern, string compactPattern, Func<object, string> addParameter);
    }
}
