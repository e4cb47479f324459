using System;

namespace ALLERIO.Models
{
    /// <summary>
    /// Represents a row from the control table that defines data transfer configuration.
    /// </summary>
    public class ControlTableRow
    {
        /// <summary>
        /// Together with OracleDatabase and OracleTableName, this identifies the control row when
        /// the result is written back.
        /// </summary>
        public string TransId { get; set; }
        public string OracleDatabase { get; set; }
        public string OracleTableName { get; set; }
        /// <summary>
        /// This is the staging table. It is matched as an upper-case, schema-qualified name, for
        /// example "PUBLIC.STG_EMP".
        /// </summary>
        public string PostgraceTableName { get; set; }
        public string MainTable { get; set; } // Optional: If null, data only goes to staging table
        public string PostGraceDatabase { get; set; }
        public string TransferMode { get; set; } // TRUNCATE_INSERT (default) or INSERT_ONLY
        public string PrimaryKeyColumn { get; set; } // Required for INSERT_ONLY mode
        /// <summary>
        /// A comma-separated Oracle select list used verbatim; empty means all columns.
        /// </summary>
        public string ColumnList { get; set; }
        public string WhereClause { get; set; }
        public string UpdateFlagColumn { get; set; } // Optional: Column to update in source Oracle table
        public string UpdateFlagValue { get; set; }  // Optional: Value to set in UpdateFlagColumn
        public string UpdateWhereClause { get; set; } // Optional: WHERE clause for update (overrides WhereClause for update)
        public string RefreshLog { get; set; }
        /// <summary>
        /// Null until a run has logged a result.
        /// </summary>
        public DateTime? LogDate { get; set; }
        public string IsActive { get; set; }
    }
}
