using System;
using System.Data;
using System.Collections.Generic;
using Oracle.DataAccess.Client; 
using ALLERIO.Models;

namespace ALLERIO
{
    /// <summary>
    /// Each call opens its own short-lived connection, chosen by a logical database name, except
    /// that a read's connection is kept for the flag update that follows it. The pooling settings
    /// let repeated opens reuse physical connections.
    /// </summary>
    public class OracleHelper : IDisposable
    {
        // Hardcoded connection strings for multiple Oracle databases (FENRINO and HRMS)
        private readonly Dictionary<string, string> _oracleConnectionStrings;
        private OracleConnection _connection;
        private OracleTransaction _transaction;
        /// <summary>
        /// This is appended to every connection string, so each entry must end with a semicolon
        /// before it.
        /// </summary>
        private readonly string _strConnectionPool = "Connection Lifetime=0; Pooling=true; Max Pool Size=5000; Min Pool Size=0; Enlist=true; Connection Timeout=15; Incr Pool Size=5; Decr Pool Size=100;";

        public OracleHelper()
        {
            _oracleConnectionStrings = new Dictionary<string, string>
            {
                { "FENRINO", "USER ID=app_user; PASSWORD=<password>; DATA SOURCE=FENRINO;" + _strConnectionPool },
                { "HRMS", "USER ID=hrms_user; PASSWORD=<password>; DATA SOURCE=MYHRMS;" + _strConnectionPool }
            };
        }

        /// <summary>
        /// Gets the Oracle connection string for the specified database name.
        /// </summary>
        /// <param name="oracleDatabase">The Oracle database name</param>
        /// <returns>The connection string if found, otherwise throws an exception</returns>
        public string GetOracleConnectionString(string oracleDatabase)
        {
            // The lookup is exact and case-sensitive. A control row naming any other database
            // throws here, and the caller records that as the job's error.
            if (_oracleConnectionStrings.ContainsKey(oracleDatabase))
            {
                return _oracleConnectionStrings[oracleDatabase];
            }
            throw new ArgumentException($"Oracle database '{oracleDatabase}' not configured");
        }

        /// <summary>
        /// Retrieves the control table rows that define which tables to transfer and how.
        /// </summary>
        /// <returns>List of control table rows</returns>
        public List<ControlTableRow> GetControlTableRows()
        {
            var controlRows = new List<ControlTableRow>();
            
            // The control table is always read from FENRINO, whichever database a job copies
            // from.
            string connectionString = GetOracleConnectionString("FENRINO");

            using (var connection = new OracleConnection(connectionString))
            {
                connection.Open();
                string query = @"SELECT TRANS_ID, ORACLE_DATABASE, ORACLE_TABLE_NAME, PRIMARY_KEY_COLUMN, COLUMN_LIST, ORACLE_WHERE_CLAUSE, POST_GRACE_DATABASE, POSTGRACE_TABLE_NAME, MAIN_TABLE, TRANSFER_MODE, UPDATE_FLAG_COLUMN, UPDATE_FLAG_VALUE, UPDATE_WHERE_CLAUSE, REFRESH_LOG, LOG_DATE, IS_ACTIVE
                                                         FROM ORACLE_TO_POSTGRACE WHERE IS_ACTIVE='YES'";
                using (var command = new OracleCommand(query, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            controlRows.Add(new ControlTableRow
                            {
                                TransId = reader["TRANS_ID"].ToString(),
                                OracleDatabase = reader["ORACLE_DATABASE"].ToString(),
                                OracleTableName = reader["ORACLE_TABLE_NAME"].ToString(),
                                PostGraceDatabase = reader["POST_GRACE_DATABASE"].ToString(), 
                                PostgraceTableName = reader["POSTGRACE_TABLE_NAME"].ToString(),
                                MainTable = reader["MAIN_TABLE"]?.ToString(),
                                TransferMode = reader["TRANSFER_MODE"] is DBNull ? "TRUNCATE_INSERT" : reader["TRANSFER_MODE"].ToString(), // Default to TRUNCATE_INSERT
                                PrimaryKeyColumn = reader["PRIMARY_KEY_COLUMN"]?.ToString(),
                                ColumnList = reader["COLUMN_LIST"]?.ToString(),
                                WhereClause = reader["ORACLE_WHERE_CLAUSE"]?.ToString(),
                                UpdateFlagColumn = reader["UPDATE_FLAG_COLUMN"]?.ToString(),
                                UpdateFlagValue = reader["UPDATE_FLAG_VALUE"]?.ToString(),
                                UpdateWhereClause = reader["UPDATE_WHERE_CLAUSE"]?.ToString(),
                                RefreshLog = reader["REFRESH_LOG"]?.ToString(),
                                LogDate = reader["LOG_DATE"] as DateTime?,
                                IsActive = reader["IS_ACTIVE"].ToString()
                            });
                        }
                    }
                }
            }
            
            return controlRows;
        }

        /// <summary>
        /// Retrieves data from the specified Oracle table.
        /// </summary>
        /// <param name="oracleDatabase">Name of the Oracle database (FENRINO or HRMS)</param>
        /// <param name="tableName">Name of the table to query</param>
        /// <param name="columnList">Optional column list to select (null selects all columns)</param>
        /// <param name="whereClause">Optional WHERE clause to filter data (without the WHERE keyword)</param>
        /// <returns>DataTable containing all data from the specified table</returns>
        public DataTable GetTableData(string oracleDatabase, string tableName, string columnList = null, string whereClause = null)
        {
            string connectionString = GetOracleConnectionString(oracleDatabase);

            // The connection stays open in a serializable transaction until UpdateSourceTableFlag
            // commits it, so the flag update sees only the rows that this read saw.
            _connection?.Dispose();
            _connection = new OracleConnection(connectionString);
            var connection = _connection;
            connection.Open();
            _transaction = connection.BeginTransaction(IsolationLevel.Serializable);
            // The column list and WHERE text are spliced into the SQL verbatim, so they must
            // be valid Oracle syntax, and the WHERE text omits the keyword. For example, "ID,
            // NAME" and "STATUS='N'" give SELECT ID, NAME FROM T WHERE STATUS='N'.
            string selectClause = string.IsNullOrWhiteSpace(columnList) ? "*" : columnList;
            string whereSql = string.IsNullOrWhiteSpace(whereClause) ? "" : $" WHERE {whereClause}";
            string query = $"SELECT {selectClause} FROM {tableName}{whereSql}";
            using (var command = new OracleCommand(query, connection))
            {
                var dataTable = new DataTable();
                using (var adapter = new OracleDataAdapter(command))
                {
                    // Fill loads the whole result set into memory. The DataTable's column
                    // names later become both the column names and the parameter names of the
                    // PostgreSQL insert.
                    adapter.Fill(dataTable);
                }
                return dataTable;
            }
        }

        /// <summary>
        /// Updates the control table log for a specific transfer.
        /// </summary>
        public void UpdateControlTableLog(string oracleDatabase, string oracleTableName, string transID, string refreshLog)
        {
            string connectionString = GetOracleConnectionString("FENRINO");

            using (var connection = new OracleConnection(connectionString))
            {
                connection.Open();
                // The row is matched on database, table and TRANS_ID together. If no row matches,
                // nothing is updated and no error is raised.
                string query = @"UPDATE ORACLE_TO_POSTGRACE 
                                                    SET REFRESH_LOG = :LOG, 
                                                    LOG_DATE = :LOG_DATE_PARAM 
                                                    WHERE ORACLE_DATABASE = :ORACLE_DB 
                                                    AND ORACLE_TABLE_NAME = :TABLENAME 
                                                    AND TRANS_ID = :TRANS_ID";
                using (var command = new OracleCommand(query, connection))
                {
                    command.Parameters.Add("LOG", OracleDbType.Varchar2).Value = refreshLog;
                    // Local machine time is stored.
                    command.Parameters.Add("LOG_DATE_PARAM", OracleDbType.Date).Value = DateTime.Now;
                    command.Parameters.Add("ORACLE_DB", OracleDbType.Varchar2).Value = oracleDatabase;
                    command.Parameters.Add("TABLENAME", OracleDbType.Varchar2).Value = oracleTableName;
                    command.Parameters.Add("TRANS_ID", OracleDbType.Varchar2).Value = transID;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Updates the UPDATE_FLAG_COLUMN in the source Oracle table after successful data transfer.
        /// This method updates the column specified in the control table.
        /// </summary>
        /// <param name="oracleDatabase">Oracle database name (FENRINO or HRMS)</param>
        /// <param name="tableName">Oracle table name</param>
        /// <param name="flagColumn">Column name to update (e.g., "REFRESH_FLAG")</param>
        /// <param name="flagValue">Value to set (e.g., "SYSDATE", 1, "Y")</param>
        /// <param name="whereClause">WHERE clause for updating (from UPDATE_WHERE_CLAUSE column)</param>
        /// <param name="transferWhereClause">WHERE clause used during data transfer (from ORACLE_WHERE_CLAUSE column)</param>
        /// <returns>Number of rows updated</returns>
        public int UpdateSourceTableFlag(string oracleDatabase, string tableName, string flagColumn, string flagValue, string whereClause = null, string transferWhereClause = null)
        {
            // Both the flag column and the value are needed. Without either one, no statement runs
            // and zero is reported.
            if (string.IsNullOrWhiteSpace(flagColumn) || string.IsNullOrWhiteSpace(flagValue))
            {
                return 0; // No flag to update
            }

            // It runs on the connection of the read before it, in that read's transaction, so rows
            // added since the read are not flagged.
            using (var connection = _connection)
            {
                
                // Build WHERE clause: use UPDATE_WHERE_CLAUSE if provided, otherwise use the same WHERE as transfer
                string combinedWhere = string.IsNullOrWhiteSpace(whereClause) && string.IsNullOrWhiteSpace(transferWhereClause)
                    ? ""
                    : string.IsNullOrWhiteSpace(whereClause)
                        ? $" WHERE {transferWhereClause}"
                        : $" WHERE {whereClause}";

                // Handle Oracle functions and expressions (SYSDATE, sequences, function calls)
                bool isFunction = flagValue.Trim().ToUpper().Contains("SYSDATE") 
                               || flagValue.Trim().ToUpper().Contains("SEQ_") 
                               || flagValue.Trim().ToUpper().StartsWith("NEXTVAL")
                               || (flagValue.Trim().ToUpper().Contains("(") && flagValue.Trim().ToUpper().Contains(")"));

                // When UPDATE_WHERE_CLAUSE is set, it replaces the transfer WHERE entirely; the
                // two are not combined. With neither set, every row of the table is updated. A
                // value containing SYSDATE, SEQ_, or both parentheses is treated as an expression.
                // For example, "SEQ_T.NEXTVAL" and "TO_CHAR(SYSDATE)" are written into the SQL as
                // they stand, while "Y" is bound as a parameter.
                string query;
                OracleCommand command = new OracleCommand();
                try
                {
                    command.Connection = connection;
                    
                    // An expression is evaluated by Oracle once per updated row, so a sequence
                    // gives each row its own value.
                    if (isFunction)
                    {
                        // For Oracle functions: SET REFRESH_FLAG = SYSDATE, SET REFRESH_FLAG = SEQ_TRANSFER.NEXTVAL
                        query = $@"UPDATE {tableName} SET {flagColumn} = {flagValue}{combinedWhere}";
                        command.CommandText = query;
                        // No parameters needed for Oracle functions
                    }
                    else
                    {
                        // For constant values - use parameter binding to prevent SQL injection
                        query = $@"UPDATE {tableName} SET {flagColumn} = :FLAG_VALUE{combinedWhere}";
                        command.CommandText = query;
                        
                        // Determine parameter type
                        if (DateTime.TryParse(flagValue, out DateTime dt))
                        {
                            command.Parameters.Add("FLAG_VALUE", OracleDbType.Date).Value = dt;
                        }
                        else if (decimal.TryParse(flagValue, out decimal num))
                        {
                            command.Parameters.Add("FLAG_VALUE", OracleDbType.Decimal).Value = num;
                        }
                        else
                        {
                            command.Parameters.Add("FLAG_VALUE", OracleDbType.Varchar2).Value = flagValue;
                        }
                    }

                    // Zero rows updated is returned as a normal result, not treated as an error.
                    int rowsAffected = command.ExecuteNonQuery();
                    _transaction.Commit();
                    return rowsAffected;
                }
                finally
                {
                    // The command is created outside a using block, so it is disposed here. The
                    // enclosing using then closes the connection.
                    command?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            _connection?.Dispose();
        }
    }
}
