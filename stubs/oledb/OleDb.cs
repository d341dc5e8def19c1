// Stand-in for System.Data.OleDb off Windows: Mono doesn't implement OleDb ("OleDb is not
// implemented", even from OleDbConnection's finalizer). The members AccessReader calls, running
// its Jet SQL on the SQLite file that the connection string's Data Source names, through
// Mono.Data.Sqlite. Compiled into the program in place of Mono's types (warning CS0436).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal SqliteConnection Sqlite { get; private set; }
        private readonly string dataSource;

        public OleDbConnection(string connectionString)
        {
            Match m = Regex.Match(connectionString, @"Data Source=([^;]*)", RegexOptions.IgnoreCase);
            dataSource = m.Success ? m.Groups[1].Value : "";
        }

        public void Open()
        {
            // Jet opens an existing database only
            if (!File.Exists(dataSource))
            {
                throw new InvalidOperationException("Could not find file '" + dataSource + "'.");
            }
            Sqlite = new SqliteConnection("Data Source=" + dataSource + ";Version=3;FailIfMissing=True");
            Sqlite.Open();
        }

        public void Close()
        {
            if (Sqlite != null) Sqlite.Close();
        }
    }

    public class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(value);
        }
    }

    public class OleDbCommand
    {
        private readonly string commandText;
        private readonly OleDbConnection connection;
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public OleDbDataReader ExecuteReader()
        {
            var command = new SqliteCommand(JetToSqlite(commandText), connection.Sqlite);
            // Jet's ? parameters bind in order
            foreach (object value in Parameters.Values)
            {
                command.Parameters.Add(new SqliteParameter { Value = value });
            }
            return new OleDbDataReader(command.ExecuteReader());
        }

        // SELECT TOP n ... becomes SELECT ... LIMIT n, at the end of its own (sub)query
        private static string JetToSqlite(string sql)
        {
            Match top;
            while ((top = Regex.Match(sql, @"SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase)).Success)
            {
                int depth = 0, end = top.Index + top.Length;
                while (end < sql.Length && !(depth == 0 && (sql[end] == ')' || sql[end] == ';')))
                {
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                    end++;
                }
                sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " LIMIT " + top.Groups[1].Value + " " + sql.Substring(end);
            }
            return sql;
        }
    }

    public class OleDbDataReader
    {
        private readonly SqliteDataReader reader;
        private bool noMoreResults;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows { get { return !noMoreResults && reader.HasRows; } }
        public bool IsClosed { get { return reader.IsClosed; } }
        public bool Read() { return reader.Read(); }
        public object GetValue(int ordinal) { return reader.GetValue(ordinal); }
        public void Close() { reader.Close(); }

        public bool NextResult()
        {
            noMoreResults = !reader.NextResult();
            return !noMoreResults;
        }
    }
}
