/*
 * Gives each DAL the shared connection plus helpers that build parameterised commands, read typed
 * columns and convert UTC times to and from the stored text. Every helper that touches the
 * connection locks on it. C# locks are re-entrant, so Execute, Scalar and Query calls made inside
 * InTransaction's work take the same lock again on the same thread and join the open transaction.
 * The column readers turn NULL into null, zero or false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// Shared plumbing of the DALs. All DALs share one connection, so every use of it is serialised by locking the connection.
    /// </summary>
    public abstract class LocalDalBase
    {
        protected readonly SQLiteConnection Connection;

        protected LocalDalBase(SQLiteConnection connection)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        protected static string Now()
        {
            return ToDbTime(DateTime.UtcNow);
        }

        public static string ToDbTime(DateTime utc)
        {
            // Local times are converted to UTC first. Utc and Unspecified values are formatted as
            // they are, so an Unspecified value must already hold UTC.
            return (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc).ToString(LocalAgentDbSchema.TimeFormat, CultureInfo.InvariantCulture);
        }

        protected static DateTime? FromDbTime(string value)
        {
            DateTime time;
            // AssumeUniversal reads the text as UTC, and AdjustToUniversal returns it with Kind
            // Utc. Null or malformed text gives null instead of an exception.
            if (DateTime.TryParseExact(value, LocalAgentDbSchema.TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                return time;
            }

            return null;
        }

        protected static string Str(IDataRecord r, string column)
        {
            var value = r[column];
            // Non-text values are converted with the invariant culture, so a stored integer 5
            // comes back as "5".
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected static long Long(IDataRecord r, string column)
        {
            var value = r[column];
            // NULL reads as 0, so callers cannot tell NULL from a stored zero.
            return value == null || value is DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        protected static bool Bool(IDataRecord r, string column)
        {
            // Any non-zero value counts as true, which matches the 1/0 flags written by Command.
            return Long(r, column) != 0;
        }

        private SQLiteCommand Command(string sql, (string Name, object Value)[] args)
        {
            var command = new SQLiteCommand(sql, Connection);
            foreach (var arg in args)
            {
                var value = arg.Value;
                // Booleans are bound as 1 or 0 so they match the INTEGER flag columns in clauses
                // such as IsActive = 1.
                if (value is bool)
                {
                    value = (bool)value ? 1 : 0;
                }

                // A null value is bound as DBNull, which SQLite stores as NULL.
                command.Parameters.AddWithValue(arg.Name, value ?? DBNull.Value);
            }

            return command;
        }

        protected int Execute(string sql, params (string Name, object Value)[] args)
        {
            // The lock serialises this DAL with every other DAL on the connection. The command is
            // disposed before the lock is released.
            lock (Connection)
            {
                using (var command = Command(sql, args))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        protected object Scalar(string sql, params (string Name, object Value)[] args)
        {
            lock (Connection)
            {
                using (var command = Command(sql, args))
                {
                    var value = command.ExecuteScalar();
                    // DBNull becomes null. A query with no row also gives null, so callers cannot
                    // tell a missing row from a NULL value.
                    return value is DBNull ? null : value;
                }
            }
        }

        protected List<T> Query<T>(string sql, Func<IDataRecord, T> map, params (string Name, object Value)[] args)
        {
            var result = new List<T>();
            lock (Connection)
            {
                using (var command = Command(sql, args))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // map reads from the current row while the reader and the lock are held.
                        // The list is fully built before either is released.
                        result.Add(map(reader));
                    }
                }
            }

            return result;
        }

        /// <summary>Runs the statements of <paramref name="work"/> in one transaction (commands pick it up from the connection).</summary>
        protected void InTransaction(Action work)
        {
            lock (Connection)
            {
                using (var transaction = Connection.BeginTransaction())
                {
                    // If work throws, Commit is skipped and disposing the transaction rolls back
                    // every statement it ran.
                    work();
                    transaction.Commit();
                }
            }
        }
    }
}
