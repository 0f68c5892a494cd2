// Stand-in for the Oracle client (Oracle.ManagedDataAccess) and the Oracle database: no Oracle
// server can be had here, so these classes carry the program's own SQL to PostgreSQL through
// Npgsql. Only the members that src/CurrentEKBTime.cs calls are here.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Reads "Data Source=host[:port]/database;User ID=...;Password=..." with the data source in
    /// Oracle's easy-connect form, and connects to that PostgreSQL database.
    /// </summary>
    public class OracleConnection
    {
        readonly NpgsqlConnection connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string[] hostAndDatabase = ((string)oracle["Data Source"]).Split('/', 2);
            string[] hostAndPort = hostAndDatabase[0].Split(':', 2);
            NpgsqlConnectionStringBuilder postgres = new NpgsqlConnectionStringBuilder
            {
                Host = hostAndPort[0],
                Database = hostAndDatabase.Length > 1 ? hostAndDatabase[1] : string.Empty,
                Username = (string)oracle["User ID"],
                Password = (string)oracle["Password"],
            };
            if (hostAndPort.Length > 1)
            {
                postgres.Port = int.Parse(hostAndPort[1]);
            }
            connection = new NpgsqlConnection(postgres.ConnectionString);
        }

        public void Open()
        {
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(connection.CreateCommand());
        }
    }

    public class OracleCommand
    {
        readonly NpgsqlCommand command;

        internal OracleCommand(NpgsqlCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// Npgsql binds :name placeholders by name whatever this says.
        /// </summary>
        public bool BindByName { get; set; }

        /// <summary>
        /// Oracle's sysdate is PostgreSQL's localtimestamp; the rest of the program's SQL
        /// (To_char, To_date, Upper, :name parameters) runs on PostgreSQL as it is.
        /// </summary>
        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = Regex.Replace(value, @"\bsysdate\b", "localtimestamp", RegexOptions.IgnoreCase); }
        }

        public NpgsqlParameterCollection Parameters => command.Parameters;

        /// <summary>
        /// Reads the result whole, since the program runs the next command while this reader is
        /// still open, and a PostgreSQL connection runs one command at a time.
        /// </summary>
        public OracleDataReader ExecuteReader()
        {
            using NpgsqlDataReader reader = command.ExecuteReader();
            return new OracleDataReader(reader);
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }
    }

    public class OracleParameter : NpgsqlParameter
    {
        public OracleParameter(string parameterName, object value) : base(parameterName, value)
        {
        }
    }

    /// <summary>
    /// A result read whole; columns are found by name in any case, as Oracle's are.
    /// </summary>
    public class OracleDataReader
    {
        readonly Dictionary<string, int> ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly List<object[]> rows = new List<object[]>();
        int current = -1;

        internal OracleDataReader(DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                ordinals[reader.GetName(i)] = i;
            }
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
        }

        public bool Read()
        {
            current++;
            return current < rows.Count;
        }

        public object this[string name] => rows[current][ordinals[name]];
    }
}
