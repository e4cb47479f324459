using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Npgsql;

namespace ALLERIO
{
    /// <summary>
    /// Holds no open connection. Each TransferData call opens one connection and does all of its
    /// work in a single transaction on it.
    /// </summary>
    public class PostgreHelper : IDisposable
    {
        // Hardcoded connection strings for two databases. They hold no password: Npgsql takes it
        // from the environment variable PGPASSWORD or from the user's pgpass file.
        private readonly string _db1ConnectionString;
        private readonly string _db2ConnectionString;

        public PostgreHelper()
        {
            _db1ConnectionString = "Server=203.0.113.10;Port=5432;Database=target_db1;User Id=postgres;SslMode=Require;Timeout=1000;CommandTimeout=3000"; 
            _db2ConnectionString = "Server=203.0.113.10;Port=5432;Database=target_db2;User Id=postgres;SslMode=Require;Timeout=1000;CommandTimeout=3000";

            // PG_SERVER, when set, names the host in place of the fixed address.
            string server = Environment.GetEnvironmentVariable("PG_SERVER");
            if (!string.IsNullOrEmpty(server))
            {
                _db1ConnectionString = _db1ConnectionString.Replace("203.0.113.10", server);
                _db2ConnectionString = _db2ConnectionString.Replace("203.0.113.10", server);
            }
        }

        public string GetConnectionString(string database)
        {
            // Any name other than PUMP_DB, including null or empty, selects the second database.
            return database == "PUMP_DB" ? _db1ConnectionString : _db2ConnectionString;
        }

        /// <summary>
        /// Performs two-stage data transfer: 
        /// Stage 1: Insert data into staging table
        /// Stage 2: Refresh of main table according to the transfer mode (full refresh or new records only)
        /// Both operations are wrapped in a single transaction
        /// </summary>
        /// <param name="stagingTable">Name of the PostgreSQL staging table (always populated)</param>
        /// <param name="sourceData">DataTable containing source data</param>
        /// <param name="database">Target database name (PUMP_DB or CONCOR_DB)</param>
        /// <param name="transferMode">Transfer mode: "TRUNCATE_INSERT" (default) or "INSERT_ONLY"</param>
        /// <param name="mainTable">Name of the PostgreSQL main table (optional, if not specified only the staging table is populated)</param>
        /// <param name="primaryKeyColumn">Primary key column(s) used to detect existing records (required for INSERT_ONLY mode)</param>
        public void TransferData(string stagingTable, DataTable sourceData, string database, string transferMode = "TRUNCATE_INSERT", string mainTable = null, string primaryKeyColumn = null)
        {
            string connectionString = GetConnectionString(database);

            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();

                // START TRANSACTION - All operations must succeed or all will fail
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // The staging table is emptied and refilled inside the same transaction as
                        // the main-table change. A failure at any stage therefore restores both
                        // tables to their previous contents.
                        Console.WriteLine($"Starting transfer: {stagingTable} -> {mainTable} (Mode: {transferMode})");
                        
                        // Validate staging table exists
                        ValidateTableExists(stagingTable, connection, transaction);

                        // Stage 1: Insert data into staging table
                        InsertIntoStagingTable(stagingTable, sourceData, connection, transaction);
                        Console.WriteLine($"Stage 1 completed: {sourceData.Rows.Count} rows inserted into staging table '{stagingTable}'");

                        // Stage 2: Refresh main table (if specified)
                        if (!string.IsNullOrEmpty(mainTable))
                        {
                            // Validate main table exists
                            ValidateTableExists(mainTable, connection, transaction);

                            // The mode comparison is exact and case-sensitive, so "insert_only" is
                            // rejected below.
                            if (transferMode == "TRUNCATE_INSERT")
                            {
                                TransferFromStagingToMainTruncateInsert(stagingTable, mainTable, connection, transaction);
                                Console.WriteLine($"Stage 2 completed: Full refresh of main table '{mainTable}'");
                            }
                            else if (transferMode == "INSERT_ONLY")
                            {
                                // This is checked before any main-table change, so a missing key
                                // leaves the main table untouched.
                                if (string.IsNullOrEmpty(primaryKeyColumn))
                                {
                                    throw new ArgumentException("PrimaryKeyColumn is required for INSERT_ONLY mode");
                                }
                                int newRecordsCount = TransferFromStagingToMainInsertOnly(stagingTable, mainTable, primaryKeyColumn, connection, transaction);
                                Console.WriteLine($"Stage 2 completed: {newRecordsCount} new records inserted into main table '{mainTable}'");
                            }
                            else
                            {
                                throw new ArgumentException($"Invalid transfer mode: {transferMode}. Must be 'TRUNCATE_INSERT' or 'INSERT_ONLY'");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"No main table specified. Data only transferred to staging table '{stagingTable}'");
                        }

                        // COMMIT TRANSACTION - All changes successful
                        transaction.Commit();
                        Console.WriteLine($"Transfer completed successfully for '{stagingTable}'");

                    }
                    catch (Exception ex)
                    {
                        // ROLLBACK TRANSACTION - Undo all changes if any error occurs
                        transaction.Rollback();
                        // The rollback completes before the wrapped exception is thrown. The
                        // original error stays available as the inner exception.
                        Console.WriteLine($"Transfer failed for '{stagingTable}'. Rolling back all changes. Error: {ex.Message}");
                        throw new Exception($"Transfer failed for '{stagingTable}': {ex.Message}", ex);
                    }
                }
            }
        }

        private void InsertIntoStagingTable(string stagingTable, DataTable sourceData, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            try
            {
                // First, clear the staging table
                using (var truncateCommand = new NpgsqlCommand($@"DELETE FROM  {stagingTable}", connection, transaction))
                {
                    // DELETE is transactional here, so a later rollback restores the previous
                    // staging rows.
                    truncateCommand.ExecuteNonQuery();
                }

                // Then insert data row by row
                if (sourceData.Rows.Count > 0)
                {
                    // The DataTable's column names serve as both the target columns and the
                    // parameter names. The staging table must therefore have a column for every
                    // column the Oracle query returned.
                    string insertSql = BuildInsertSql(stagingTable, sourceData);
                    
                    using (var insertCommand = new NpgsqlCommand(insertSql, connection, transaction))
                    {
                        // Add parameters
                        for (int i = 0; i < sourceData.Columns.Count; i++)
                        {
                            string paramName = sourceData.Columns[i].ColumnName;
                            // Parameters are created once and reused for every row. Each row costs
                            // one round trip to the server.
                            insertCommand.Parameters.AddWithValue($"@{paramName}", DBNull.Value);
                        }

                        // Insert each row
                        foreach (DataRow row in sourceData.Rows)
                        {
                            for (int i = 0; i < sourceData.Columns.Count; i++)
                            {
                                string paramName = sourceData.Columns[i].ColumnName;
                                // Fill already represents NULLs as DBNull, and those values are
                                // passed through unchanged.
                                insertCommand.Parameters[$"@{paramName}"].Value = row[i] ?? DBNull.Value;
                            }
                            insertCommand.ExecuteNonQuery();
                        }
                    }
                }

                // Validate record count integrity
                ValidateStagingTableRowCount(stagingTable, sourceData.Rows.Count, connection, transaction);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to insert data into staging table '{stagingTable}': {ex.Message}", ex);
            }
        }

        private void ValidateStagingTableRowCount(string tableName, int expectedCount, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            using (var command = new NpgsqlCommand($"SELECT COUNT(*) FROM {tableName}", connection, transaction))
            {
                // The staging table was emptied first in this transaction, so the count must equal
                // the source row count exactly. Any mismatch aborts the whole transfer.
                int actualCount = Convert.ToInt32(command.ExecuteScalar());
                if (actualCount != expectedCount)
                {
                    throw new Exception($"Data integrity check failed for table '{tableName}'. Expected {expectedCount} rows, but found {actualCount} rows.");
                }
            }
        }

        /// <summary>
        /// TRUNCATE_INSERT mode: Completely refreshes main table by deleting all records and inserting all from staging
        /// </summary>
        private void TransferFromStagingToMainTruncateInsert(string stagingTable, string mainTable, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            // Step 1: Delete ALL records from main table
            using (var deleteCommand = new NpgsqlCommand($"DELETE FROM {mainTable}", connection, transaction))
            {
                // Until commit, other sessions keep seeing the old main-table contents.
                deleteCommand.ExecuteNonQuery();
            }

            // Step 2: Insert ALL records from staging table
            var columns = GetTableColumns(stagingTable, connection, transaction);
            // Columns are taken from the staging table in ordinal order, and the main table must
            // have each of them. For example, with staging A,B and main A,B,C, column C receives
            // its default value.
            var columnList = string.Join(", ", columns);
            
            string insertSql = $@"INSERT INTO {mainTable} ({columnList}) 
                                 SELECT {columnList} FROM {stagingTable}";

            using (var insertCommand = new NpgsqlCommand(insertSql, connection, transaction))
            {
                insertCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// INSERT_ONLY mode: Inserts only NEW records from staging that don't exist in main table
        /// </summary>
        /// <param name="stagingTable">Source staging table</param>
        /// <param name="mainTable">Target main table</param>
        /// <param name="primaryKeyColumn">Column name for checking existing records</param>
        /// <param name="connection">Database connection</param>
        /// <param name="transaction">Current transaction</param>
        /// <returns>Number of new records inserted</returns>
        private int TransferFromStagingToMainInsertOnly(string stagingTable, string mainTable, string primaryKeyColumn, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            if (string.IsNullOrEmpty(primaryKeyColumn))
            {
                throw new ArgumentException("PrimaryKeyColumn is required for INSERT_ONLY mode");
            }

            // Support multiple primary key columns (comma-separated)
            var primaryKeyColumns = primaryKeyColumn.Split(',')
                .Select(col => col.Trim())
                .Where(col => !string.IsNullOrWhiteSpace(col))
                .ToArray();

            if (primaryKeyColumns.Length == 0)
            {
                throw new ArgumentException("No valid primary key columns provided");
            }

            var columns = GetTableColumns(stagingTable, connection, transaction);
            var columnList = string.Join(", ", columns);
            
            // Build join condition for all primary key columns
            var pkConditions = primaryKeyColumns.Select(col => $"m.{col} = s.{col}");
            // "ID, LINE_NO" gives m.ID = s.ID AND m.LINE_NO = s.LINE_NO. Blank entries from stray
            // commas are dropped.
            var pkCondition = string.Join(" AND ", pkConditions);
            
            // Insert only records that don't exist in main table based on primary key(s)
            string insertSql = $@"
                INSERT INTO {mainTable} ({columnList})
                SELECT {columnList} 
                FROM {stagingTable} s
                WHERE NOT EXISTS (
                    SELECT 1 FROM {mainTable} m 
                    WHERE {pkCondition}
                )";

            using (var insertCommand = new NpgsqlCommand(insertSql, connection, transaction))
            {
                // Existence is checked only against rows already in the main table, so duplicate
                // keys within staging are all inserted. A row with a NULL key never matches and is
                // always inserted.
                return insertCommand.ExecuteNonQuery();
            }
        }

             private string BuildInsertSql(string targetTable, DataTable sourceData)
        {
            var columns = string.Join(", ", sourceData.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            var values = string.Join(", ", sourceData.Columns.Cast<DataColumn>().Select(c => "@" + c.ColumnName));
            return $"INSERT INTO {targetTable} ({columns}) VALUES ({values})";
        }

        /// <summary>
        /// The table is matched as UPPER(schema.table), so the name must be given schema-qualified
        /// in upper case, for example "PUBLIC.STG_EMP". Any other form finds no columns.
        /// </summary>
        private List<string> GetTableColumns(string tableName, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            var columns = new List<string>();
            
             using (var command = new NpgsqlCommand(@"
                SELECT column_name 
                FROM information_schema.columns 
                WHERE UPPER(TABLE_SCHEMA||'.'||table_name) = @tableName 
                ORDER BY ordinal_position", connection, transaction))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(reader["column_name"].ToString());
                    }
                }
            }
            
            return columns;
        }

        /// <summary>
        /// Matching follows the same UPPER(schema.table) rule as GetTableColumns, so an unqualified
        /// or lower-case name is reported as missing.
        /// </summary>
        private void ValidateTableExists(string tableName, NpgsqlConnection connection, NpgsqlTransaction transaction)
        {
            using (var command = new NpgsqlCommand(@"
                SELECT COUNT(*) 
                FROM information_schema.tables 
                WHERE UPPER(TABLE_SCHEMA||'.'||table_name) = @tableName", connection, transaction))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                int count = Convert.ToInt32(command.ExecuteScalar());
                
                if (count == 0)
                {
                    throw new Exception($"Table '{tableName}' does not exist in the database");
                }
            }
        }

        /// <summary>
        /// There is nothing to release, because connections are scoped to each call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
