using System;
using System.Data.SQLite;
using System.IO;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
    /// <summary>
    /// Opens a SQLite database file under ICAgentPaths.ICAgentRootFolder, creating the file and its tables on first use.
    /// The parameterless form opens the agent's local database.
    /// </summary>
    public class SQLiteConnFactory : ISQLiteConnFactory
    {
        public const string LocalAgentDbFileName = "ICAgentLocal.db";

        private readonly string _fileName;
        private readonly Action<SQLiteConnection> _createSchema;

        public SQLiteConnFactory() : this(LocalAgentDbFileName, LocalAgentDbSchema.Create)
        {
        }

        public SQLiteConnFactory(string fileName, Action<SQLiteConnection> createSchema)
        {
            _fileName = fileName;
            _createSchema = createSchema;
        }

        public static string DatabasePath(string fileName)
        {
            return Path.Combine(ICAgentPaths.ICAgentRootFolder, fileName);
        }

        public SQLiteConnection CreateSQLiteConnection()
        {
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = DatabasePath(_fileName),
                DefaultTimeout = 30
            };
            var connection = new SQLiteConnection(builder.ConnectionString);
            connection.Open();
            try
            {
                using (var command = connection.CreateCommand())
                {
                    // several connections (service, cleanup job) may use the file at once
                    command.CommandText = "PRAGMA busy_timeout = 10000;";
                    command.ExecuteNonQuery();
                }

                _createSchema?.Invoke(connection);
            }
            catch
            {
                connection.Close();
                throw;
            }

            return connection;
        }
    }
}
