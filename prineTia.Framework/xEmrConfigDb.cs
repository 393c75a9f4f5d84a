/*
 * Keeps results and orders in a SQLite file, one table for each. The constructor builds the
 * connection string and creates both tables when they are missing. Each insert opens its own
 * connection and disposes it when done, so no connection is held between calls.
 */
using System;
using Microsoft.Data.Sqlite;

namespace prineTia.Framework
{
    /// <summary>A result stored in xEmr.db: the serialized wire message, who sent it and when it came.</summary>
    public class xresult
    {
        public Guid uid;
        public Guid source_device_uid;
        public DateTime timestamp;
        public byte[] blob;
    }

    /// <summary>An order stored in xEmr.db, as xresult.</summary>
    public class xorders
    {
        public Guid uid;
        public Guid source_device_uid;
        public DateTime timestamp;
        public byte[] blob;
    }

    /// <summary>The local EMR store xEmr.db (SQLite): tables xresult and xorders, made when missing.</summary>
    public class xEmrConfigDb
    {
        private readonly string m_connectionString;

        private xEmrConfigDb(string path_)
        {
            m_connectionString = new SqliteConnectionStringBuilder { DataSource = path_ }.ToString();
            using (var db = Open())
            using (var cmd = db.CreateCommand())
            {
                // IF NOT EXISTS lets an existing file keep its rows; both statements run as one
                // command.
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS xresult (uid TEXT PRIMARY KEY, source_device_uid TEXT, timestamp TEXT, blob BLOB);" +
                    "CREATE TABLE IF NOT EXISTS xorders (uid TEXT PRIMARY KEY, source_device_uid TEXT, timestamp TEXT, blob BLOB);";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Opens the store at path_, creating the file and its tables if need be.</summary>
        public static xEmrConfigDb OpenInstance(string path_) => new xEmrConfigDb(path_);

        public void InsertResult(xresult r_) => Insert("xresult", r_.uid, r_.source_device_uid, r_.timestamp, r_.blob);

        public void InsertOrder(xorders o_) => Insert("xorders", o_.uid, o_.source_device_uid, o_.timestamp, o_.blob);

        private SqliteConnection Open()
        {
            var db = new SqliteConnection(m_connectionString);
            db.Open();
            return db;
        }

        private void Insert(string table_, Guid uid_, Guid source_, DateTime timestamp_, byte[] blob_)
        {
            using (var db = Open())
            using (var cmd = db.CreateCommand())
            {
                // table_ is joined into the text, not bound; the only callers pass "xresult" or
                // "xorders".
                cmd.CommandText = "INSERT INTO " + table_ + " (uid, source_device_uid, timestamp, blob) VALUES ($uid, $source, $timestamp, $blob)";
                // uid is the primary key, so inserting a second row with the same uid fails and
                // throws from ExecuteNonQuery.
                cmd.Parameters.AddWithValue("$uid", uid_.ToString());
                cmd.Parameters.AddWithValue("$source", source_.ToString());
                // Written with no zone, as the value stands, to the millisecond: 14:05:07.25
                // becomes "14:05:07.250" after the date.
                cmd.Parameters.AddWithValue("$timestamp", timestamp_.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // A null blob is stored as SQL NULL.
                cmd.Parameters.AddWithValue("$blob", (object)blob_ ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
