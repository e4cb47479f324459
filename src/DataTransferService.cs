using System;
using ALLERIO.Models;

namespace ALLERIO
{
    /// <summary>
    /// Jobs run one at a time in the order the control table returns them. Each job's result is
    /// written back to its control row.
    /// </summary>
    public class DataTransferService : IDisposable
    {
        private readonly OracleHelper _oracleHelper;
        private readonly PostgreHelper _postgreHelper;

        public DataTransferService()
        {
            _oracleHelper = new OracleHelper();
            _postgreHelper = new PostgreHelper();
        }

        /// <summary>
        /// Processes all data transfers defined in the control table.
        /// </summary>
        public void ProcessAllTransfers()
        {
            try
            {
                // A failure here aborts the whole run, because no job can be processed without the
                // control rows.
                var controlRows = _oracleHelper.GetControlTableRows();
                Console.WriteLine($"Found {controlRows.Count} tables to process.");

                foreach (var controlRow in controlRows)
                {
                    ProcessSingleTransfer(controlRow);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing transfers: {ex.Message}");
                throw;
            }
        }

        private void ProcessSingleTransfer(ControlTableRow controlRow)
        {
            Console.WriteLine($"Processing transfer: {controlRow.OracleDatabase}.{controlRow.OracleTableName} -> {controlRow.PostgraceTableName} ({controlRow.PostGraceDatabase})");

            try
            {
                // 1. Get data from Oracle using optional column list and WHERE clause
                var dataTable = _oracleHelper.GetTableData(
                    controlRow.OracleDatabase, 
                    controlRow.OracleTableName,
                    controlRow.ColumnList,
                    controlRow.WhereClause);
                Console.WriteLine($"Retrieved {dataTable.Rows.Count} rows from Oracle table '{controlRow.OracleDatabase}.{controlRow.OracleTableName}' using columns: {controlRow.ColumnList ?? "*"}");

                // 2. Insert data into PostgreSQL with support for both transfer modes
                _postgreHelper.TransferData(
                    controlRow.PostgraceTableName, 
                    dataTable, 
                    controlRow.PostGraceDatabase,
                    controlRow.TransferMode,                         // Transfer mode (TRUNCATE_INSERT or INSERT_ONLY)
                    controlRow.MainTable,                            // Main table name (optional)
                    controlRow.PrimaryKeyColumn                      // Primary key column (optional, required for INSERT_ONLY)
                );
                Console.WriteLine($"Successfully transferred data to PostgreSQL table '{controlRow.PostgraceTableName}' in database '{controlRow.PostGraceDatabase}' using mode '{controlRow.TransferMode}'");

                // 3. Update flag column in source Oracle table if specified
                if (!string.IsNullOrWhiteSpace(controlRow.UpdateFlagColumn) && 
                    !string.IsNullOrWhiteSpace(controlRow.UpdateFlagValue))
                {
                    try
                    {
                        // The transfer WHERE is passed as a fallback. Without UPDATE_WHERE_CLAUSE,
                        // the update selects rows by the same condition used to read them.
                        int rowsUpdated = _oracleHelper.UpdateSourceTableFlag(
                            controlRow.OracleDatabase,
                            controlRow.OracleTableName,
                            controlRow.UpdateFlagColumn,
                            controlRow.UpdateFlagValue,
                            controlRow.UpdateWhereClause,                    // WHERE clause for update (from UPDATE_WHERE_CLAUSE)
                            controlRow.WhereClause);                         // WHERE clause used during transfer
                        Console.WriteLine($"Updated flag column '{controlRow.UpdateFlagColumn}' = '{controlRow.UpdateFlagValue}' for {rowsUpdated} row(s) in Oracle table '{controlRow.OracleDatabase}.{controlRow.OracleTableName}'");
                    }
                    catch (Exception flagEx)
                    {
                        Console.WriteLine($"Warning: Failed to update flag column '{controlRow.UpdateFlagColumn}' in Oracle table: {flagEx.Message}");
                        // Don't fail the entire transfer if flag update fails
                    }
                }

                // 4. Update control table with success status
                _oracleHelper.UpdateControlTableLog(controlRow.OracleDatabase, controlRow.OracleTableName, controlRow.TransId, "SUCCESS");
            }
            catch (Exception ex)
            {
                string errorMessage = $"ERROR: {ex.Message}";
                Console.WriteLine($"Error processing {controlRow.OracleTableName}: {errorMessage}");
                
                // Truncate error message if it's too long (Oracle VARCHAR2 limit is typically 4000)
                if (errorMessage.Length > 1)
                {
                    // The stored message is capped at 990 characters. For example, a
                    // 1500-character message keeps its first 990.
                    errorMessage = errorMessage.Substring(0, Math.Min(990, errorMessage.Length));
                }
                else
                {
                    errorMessage = string.Empty;
                }
                
                // If this write throws, the exception escapes this method and stops all remaining
                // jobs.
                _oracleHelper.UpdateControlTableLog(controlRow.OracleDatabase,controlRow.OracleTableName, controlRow.TransId, errorMessage);
                // Don't re-throw to continue processing other tables
            }
        }

        public void Dispose()
        {
            _oracleHelper?.Dispose();
            _postgreHelper?.Dispose();
        }
    }
}
