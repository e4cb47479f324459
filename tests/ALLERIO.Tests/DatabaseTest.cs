using System;
using System.Collections.Generic;
using System.Linq;
using ALLERIO.Models;
using Npgsql;
using Xunit;

// The tests share one server and one control table.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALLERIO.Tests
{
    /// <summary>
    /// Works on the local PostgreSQL that stubs/start-databases.sh starts: fenrino and myhrms serve
    /// the Oracle databases FENRINO and HRMS through the stand-in, target_db1 and target_db2 are
    /// the targets. Each test starts with an empty control table.
    /// </summary>
    public abstract class DatabaseTest
    {
        protected const string Fenrino = "Host=127.0.0.1;Database=fenrino;Username=app_user;Password=<password>";
        protected const string Myhrms = "Host=127.0.0.1;Database=myhrms;Username=hrms_user;Password=<password>";
        protected const string TargetDb1 = "Host=127.0.0.1;Database=target_db1;Username=postgres;Password=<password>";
        protected const string TargetDb2 = "Host=127.0.0.1;Database=target_db2;Username=postgres;Password=<password>";

        protected DatabaseTest()
        {
            Environment.SetEnvironmentVariable("PG_SERVER", "127.0.0.1");
            Environment.SetEnvironmentVariable("PGPASSWORD", "<password>");
            Execute(Fenrino, "TRUNCATE ORACLE_TO_POSTGRACE");
        }

        protected static void Execute(string connectionString, string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    foreach (var value in values)
                    {
                        command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Each row comes back as its values joined by commas, NULL as an empty string.
        /// </summary>
        protected static List<string> Rows(string connectionString, string sql)
        {
            var rows = new List<string>();
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
                    }
                }
            }
            return rows;
        }

        protected static void CreateTable(string connectionString, string table, string columns, params object[][] rows)
        {
            Execute(connectionString, $"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} ({columns})");
            foreach (var row in rows)
            {
                string placeholders = string.Join(", ", row.Select((_, i) => "$" + (i + 1)));
                Execute(connectionString, $"INSERT INTO {table} VALUES ({placeholders})", row);
            }
        }

        /// <summary>
        /// Adds a control row; OracleDatabase defaults to FENRINO, PostGraceDatabase to PUMP_DB
        /// and IsActive to YES.
        /// </summary>
        protected static void AddJob(ControlTableRow job)
        {
            Execute(Fenrino, @"INSERT INTO ORACLE_TO_POSTGRACE (TRANS_ID, ORACLE_DATABASE, ORACLE_TABLE_NAME, PRIMARY_KEY_COLUMN, COLUMN_LIST, ORACLE_WHERE_CLAUSE, POST_GRACE_DATABASE, POSTGRACE_TABLE_NAME, MAIN_TABLE, TRANSFER_MODE, UPDATE_FLAG_COLUMN, UPDATE_FLAG_VALUE, UPDATE_WHERE_CLAUSE, IS_ACTIVE)
                VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14)",
                job.TransId, job.OracleDatabase ?? "FENRINO", job.OracleTableName, job.PrimaryKeyColumn, job.ColumnList, job.WhereClause,
                job.PostGraceDatabase ?? "PUMP_DB", job.PostgraceTableName, job.MainTable, job.TransferMode,
                job.UpdateFlagColumn, job.UpdateFlagValue, job.UpdateWhereClause, job.IsActive ?? "YES");
        }

        /// <summary>
        /// Each control row as TRANS_ID, REFRESH_LOG and whether LOG_DATE is set.
        /// </summary>
        protected static List<string> ControlLog()
        {
            return Rows(Fenrino, "SELECT TRANS_ID, REFRESH_LOG, LOG_DATE IS NOT NULL FROM ORACLE_TO_POSTGRACE ORDER BY TRANS_ID");
        }

        protected static void RunAllTransfers()
        {
            using (var service = new DataTransferService())
            {
                service.ProcessAllTransfers();
            }
        }
    }
}
