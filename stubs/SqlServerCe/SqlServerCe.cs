// Stand-in for SQL Server Compact's System.Data.SqlServerCe, a Windows-only native engine that no
// registry serves. It holds only what SQLite2CELib.Converter calls and keeps the .sdf as an SQLite
// file through Mono.Data.Sqlite.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        public void CreateDatabase()
        {
            var path = (string)new DbConnectionStringBuilder { ConnectionString = _connectionString }["Data Source"];
            if (File.Exists(path))
            {
                // An existing file throws IOException in this stub; SQL CE's engine throws
                // SqlCeException.
                throw new IOException("The database file already exists: " + path);
            }
            SqliteConnection.CreateFile(path);
        }
    }

    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public SqlCeConnection(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public SqlCeTransaction BeginTransaction()
        {
            return new SqlCeTransaction(Connection.BeginTransaction());
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class SqlCeTransaction : IDisposable
    {
        internal readonly SqliteTransaction Transaction;

        internal SqlCeTransaction(SqliteTransaction transaction)
        {
            Transaction = transaction;
        }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Dispose()
        {
            Transaction.Dispose();
        }
    }

    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand _command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            _command = new SqliteCommand(commandText, connection.Connection);
        }

        public SqlCeTransaction Transaction
        {
            set { _command.Transaction = value.Transaction; }
        }

        /// <summary>
        /// Returns Mono.Data.Sqlite parameters, not SqlCeParameterCollection, so values are stored
        /// by SQLite's rules.
        /// </summary>
        public SqliteParameterCollection Parameters
        {
            get { return _command.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
