// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is not served and whose engine is
// Windows-only: the members the plug-in calls, handing the work to SQLite (Mono.Data.Sqlite).
// The Data Source path is used exactly as given.
using System;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeException : Exception
    {
        public SqlCeException(SqliteException inner) : base(inner.Message, inner)
        {
        }

        internal static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e);
            }
        }
    }

    public class SqlCeEngine
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        // Runs SQLite's own integrity check on the file.
        public bool Verify()
        {
            try
            {
                return (string)Execute("PRAGMA integrity_check") == "ok";
            }
            catch (SqliteException)
            {
                return false;
            }
        }

        // Writes the file's first page, so that an empty database file exists.
        public void CreateDatabase()
        {
            // SQL Server Compact throws when the database file already exists. This stub does not:
            // it opens the existing file and sets its user_version.
            SqlCeException.Wrap(() => Execute("PRAGMA user_version = 1"));
        }

        private object Execute(string sql)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                return new SqliteCommand(sql, connection).ExecuteScalar();
            }
        }
    }

    public class SqlCeConnection
    {
        private readonly SqliteConnection _connection = new SqliteConnection();

        public string ConnectionString
        {
            get => _connection.ConnectionString;
            set => _connection.ConnectionString = value;
        }

        public void Open() => SqlCeException.Wrap(() => { _connection.Open(); return 0; });

        public void Close() => _connection.Close();

        public SqlCeCommand CreateCommand() => new SqlCeCommand(_connection.CreateCommand());
    }

    public class SqlCeCommand
    {
        private readonly SqliteCommand _command;

        internal SqlCeCommand(SqliteCommand command)
        {
            _command = command;
            Parameters = new SqlCeParameterCollection(command.Parameters);
        }

        public string CommandText
        {
            get => _command.CommandText;
            set => _command.CommandText = value;
        }

        public SqlCeParameterCollection Parameters { get; }

        public int ExecuteNonQuery() => SqlCeException.Wrap(_command.ExecuteNonQuery);

        /// <summary>
        /// Results carry SQLite's types: count(*) comes back as a long here, where SQL Server
        /// Compact returns an int.
        /// </summary>
        public object ExecuteScalar() => SqlCeException.Wrap(_command.ExecuteScalar);
    }

    public class SqlCeParameterCollection
    {
        private readonly SqliteParameterCollection _parameters;

        internal SqlCeParameterCollection(SqliteParameterCollection parameters)
        {
            _parameters = parameters;
        }

        public void AddWithValue(string parameterName, object value) => _parameters.AddWithValue(parameterName, value);
    }
}
