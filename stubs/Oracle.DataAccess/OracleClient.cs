// Stand-in for Oracle's client (Oracle.DataAccess.Client) and for the Oracle server behind it,
// which can't run here. It holds only the members that src/OracleHelper.cs calls and hands the work
// on to Npgsql: each Oracle DATA SOURCE is served by the PostgreSQL database of that name in lower
// case on this machine, logging in with the connection string's USER ID and PASSWORD.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType { Varchar2, Date, Decimal }

    public class OracleParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter Add(string name, OracleDbType type)
        {
            // The value's own type is bound, as PostgreSQL converts it on assignment.
            var parameter = new OracleParameter { ParameterName = name };
            Add(parameter);
            return parameter;
        }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            // The pool settings are accepted and ignored.
            var oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1",
                Port = 5432,
                Database = oracle["DATA SOURCE"].ToString().ToLowerInvariant(),
                Username = oracle["USER ID"].ToString(),
                Password = oracle["PASSWORD"].ToString()
            }.ConnectionString);
        }

        public void Open() => Connection.Open();

        // Oracle's SERIALIZABLE reads from one snapshot, as PostgreSQL's REPEATABLE READ does.
        public OracleTransaction BeginTransaction(IsolationLevel isolationLevel) => new OracleTransaction(
            Connection.BeginTransaction(isolationLevel == IsolationLevel.Serializable ? IsolationLevel.RepeatableRead : isolationLevel));

        public void Dispose() => Connection.Dispose();
    }

    public class OracleTransaction
    {
        private readonly NpgsqlTransaction _transaction;

        internal OracleTransaction(NpgsqlTransaction transaction)
        {
            _transaction = transaction;
        }

        public void Commit() => _transaction.Commit();
    }

    public class OracleCommand : IDisposable
    {
        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleCommand() { }

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        internal NpgsqlCommand ToNpgsql()
        {
            // Oracle's SYSDATE and SEQ_X.NEXTVAL in PostgreSQL's words; :NAME is bound by name.
            string sql = Regex.Replace(CommandText, @"\bSYSDATE\b", "LOCALTIMESTAMP(0)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(\w+)\.NEXTVAL\b", "nextval('$1')", RegexOptions.IgnoreCase);
            var command = new NpgsqlCommand(sql, Connection.Connection);
            foreach (var parameter in Parameters)
            {
                command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        public DbDataReader ExecuteReader() => ToNpgsql().ExecuteReader();

        public int ExecuteNonQuery()
        {
            using (var command = ToNpgsql())
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose() { }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly NpgsqlDataAdapter _adapter;

        public OracleDataAdapter(OracleCommand command)
        {
            _adapter = new NpgsqlDataAdapter(command.ToNpgsql());
        }

        public int Fill(DataTable dataTable) => _adapter.Fill(dataTable);

        public void Dispose() => _adapter.Dispose();
    }
}
