/*
 * Runs the whole transfer end to end and checks what lands where. Each test builds source and
 * target tables with CreateTable, adds control rows with AddJob, calls RunAllTransfers, then reads
 * the rows back as comma-joined strings and checks the control log. Fenrino stands for the FENRINO
 * source and Myhrms for HRMS. Jobs aimed at PUMP_DB are checked in target_db1 and those aimed at
 * CONCOR_DB in target_db2. The base constructor empties the control table, so every test can reuse
 * TRANS_ID 1 upward.
 */
using System;
using ALLERIO.Models;
using Xunit;

namespace ALLERIO.Tests
{
    public class TransferTests : DatabaseTest
    {
        /// <summary>
        /// Shared two-column layout, so the expected strings such as "1,Ann" hold two fields.
        /// </summary>
        private const string EmpColumns = "ID INT, NAME VARCHAR(20)";

        /// <summary>
        /// Stale rows 8 and 9 are seeded so that a full refresh must clear both staging and main,
        /// not just add to them.
        /// </summary>
        [Fact]
        public void FullRefreshCopiesTheSelectedRowsAndColumnsIntoStagingAndMain()
        {
            // DEPT exists only in the source; it is filtered on but left out of ColumnList, so the
            // target tables lack it.
            CreateTable(Fenrino, "SRC_EMP", "ID INT, NAME VARCHAR(20), DEPT VARCHAR(10)",
                new object[] { 1, "Ann", "IT" }, new object[] { 2, "Bob", "HR" }, new object[] { 3, "Cid", "IT" });
            CreateTable(TargetDb1, "STG_EMP", EmpColumns, new object[] { 8, "stale" });
            CreateTable(TargetDb1, "EMP", EmpColumns, new object[] { 9, "old" });
            AddJob(new ControlTableRow { TransId = "1", OracleTableName = "SRC_EMP", ColumnList = "ID, NAME", WhereClause = "DEPT = 'IT'",
                PostgraceTableName = "PUBLIC.STG_EMP", MainTable = "PUBLIC.EMP" });

            RunAllTransfers();

            Assert.Equal(new[] { "1,Ann", "3,Cid" }, Rows(TargetDb1, "SELECT * FROM STG_EMP ORDER BY ID"));
            Assert.Equal(new[] { "1,Ann", "3,Cid" }, Rows(TargetDb1, "SELECT * FROM EMP ORDER BY ID"));
            // TRANS_ID 1, REFRESH_LOG SUCCESS, and True because LOG_DATE was set.
            Assert.Equal(new[] { "1,SUCCESS,True" }, ControlLog());
            // The password comes from PGPASSWORD, not from the code.
            Assert.DoesNotContain("Password", new PostgreHelper().GetConnectionString("PUMP_DB") + new PostgreHelper().GetConnectionString("CONCOR_DB"));
        }

        [Fact]
        public void InsertOnlyAddsOnlyTheNewCompositeKeys()
        {
            const string lineColumns = "ID INT, LINE_NO INT, QTY INT";
            CreateTable(Fenrino, "SRC_LINE", lineColumns, new object[] { 1, 1, 10 }, new object[] { 1, 2, 20 }, new object[] { 2, 1, 30 });
            CreateTable(TargetDb1, "STG_LINE", lineColumns);
            // The existing key (1,1) holds QTY 99 while the source has 10. It must stay 99, which
            // shows the match uses both key columns and does not overwrite.
            CreateTable(TargetDb1, "ORDER_LINE", lineColumns, new object[] { 1, 1, 99 });
            AddJob(new ControlTableRow { TransId = "1", OracleTableName = "SRC_LINE", PostgraceTableName = "PUBLIC.STG_LINE",
                MainTable = "PUBLIC.ORDER_LINE", TransferMode = "INSERT_ONLY", PrimaryKeyColumn = "ID, LINE_NO" });

            RunAllTransfers();

            // Only (1,2) and (2,1) are new, so those are the only rows taken from the source. The
            // source's (1,1) with QTY 10 is skipped.
            Assert.Equal(new[] { "1,1,99", "1,2,20", "2,1,30" }, Rows(TargetDb1, "SELECT * FROM ORDER_LINE ORDER BY ID, LINE_NO"));
            Assert.Equal(new[] { "1,SUCCESS,True" }, ControlLog());
        }

        [Fact]
        public void HrmsRowsLandOnlyInTheSecondDatabasesStagingTable()
        {
            CreateTable(Myhrms, "HR_DEPT", EmpColumns, new object[] { 1, "Sales" }, new object[] { 2, "Ops" });
            // Both target databases get a STG_DEPT with a stale row, so writing to the wrong one
            // would show.
            CreateTable(TargetDb1, "STG_DEPT", EmpColumns, new object[] { 7, "stale" });
            CreateTable(TargetDb2, "STG_DEPT", EmpColumns, new object[] { 7, "stale" });
            AddJob(new ControlTableRow { TransId = "1", OracleDatabase = "HRMS", OracleTableName = "HR_DEPT",
                PostGraceDatabase = "CONCOR_DB", PostgraceTableName = "PUBLIC.STG_DEPT" });

            RunAllTransfers();

            Assert.Equal(new[] { "1,Sales", "2,Ops" }, Rows(TargetDb2, "SELECT * FROM STG_DEPT ORDER BY ID"));
            // target_db1 keeps its stale row, so the CONCOR_DB job touched only target_db2.
            Assert.Equal(new[] { "7,stale" }, Rows(TargetDb1, "SELECT * FROM STG_DEPT"));
            Assert.Equal(new[] { "1,SUCCESS,True" }, ControlLog());
        }

        [Fact]
        public void FlagMarksTheUpdateWhereRowsOrElseTheTransferredRows()
        {
            const string flagColumns = "ID INT, DEPT VARCHAR(10), SENT VARCHAR(20)";
            var rows = new[] { new object[] { 1, "IT", null }, new object[] { 2, "HR", null }, new object[] { 3, "IT", null } };
            CreateTable(Fenrino, "SRC_CONSTANT", flagColumns, rows);
            CreateTable(Fenrino, "SRC_SEQUENCE", flagColumns, rows);
            Execute(Fenrino, "DROP SEQUENCE IF EXISTS SEQ_SENT; CREATE SEQUENCE SEQ_SENT");
            CreateTable(TargetDb1, "STG_FLAG", flagColumns);
            // Job 1 copies rows 1 and 3 but flags by its own UpdateWhereClause, so only row 2 gets
            // Y.
            AddJob(new ControlTableRow { TransId = "1", OracleTableName = "SRC_CONSTANT", WhereClause = "DEPT = 'IT'", PostgraceTableName = "PUBLIC.STG_FLAG",
                UpdateFlagColumn = "SENT", UpdateFlagValue = "Y", UpdateWhereClause = "ID = 2" });
            AddJob(new ControlTableRow { TransId = "2", OracleTableName = "SRC_SEQUENCE", WhereClause = "DEPT = 'IT'", PostgraceTableName = "PUBLIC.STG_FLAG",
                UpdateFlagColumn = "SENT", UpdateFlagValue = "SEQ_SENT.NEXTVAL" });

            RunAllTransfers();

            Assert.Equal(new[] { "1,", "2,Y", "3," }, Rows(Fenrino, "SELECT ID, SENT FROM SRC_CONSTANT ORDER BY ID"));
            // Sequence values aren't fixed, so only their digits are checked. Row 2's NULL match
            // shows as an empty field.
            Assert.Equal(new[] { "1,True", "2,", "3,True" }, Rows(Fenrino, "SELECT ID, SENT ~ '^[0-9]+$' FROM SRC_SEQUENCE ORDER BY ID"));

            // A row added between the read and the flag update was not copied, so it is not flagged.
            using (var oracle = new OracleHelper())
            {
                // Rows 1 and 3 have SENT NULL at this point, since row 2 already holds Y.
                oracle.GetTableData("FENRINO", "SRC_CONSTANT", null, "SENT IS NULL");
                Execute(Fenrino, "INSERT INTO SRC_CONSTANT VALUES (4, 'IT', NULL)");
                oracle.UpdateSourceTableFlag("FENRINO", "SRC_CONSTANT", "SENT", "Z", null, "SENT IS NULL");
            }
            // Only 1 and 3 become Z; row 4 stays NULL even though it also matches SENT IS NULL.
            Assert.Equal(new[] { "1,Z", "2,Y", "3,Z", "4," }, Rows(Fenrino, "SELECT ID, SENT FROM SRC_CONSTANT ORDER BY ID"));
        }

        /// <summary>
        /// One job fails per cause: an unknown Oracle database, INSERT_ONLY without a key, and an
        /// invalid mode. Job 5 is inactive and is expected to be skipped with no log and no
        /// LOG_DATE.
        /// </summary>
        [Fact]
        public void FailedJobsAreLoggedAndRolledBackWhileTheRestRun()
        {
            CreateTable(Fenrino, "SRC_EMP", EmpColumns, new object[] { 1, "Ann" }, new object[] { 2, "Bob" });
            CreateTable(TargetDb1, "STG_OK", EmpColumns);
            CreateTable(TargetDb1, "STG_EMP", EmpColumns, new object[] { 8, "stale" });
            CreateTable(TargetDb1, "EMP", EmpColumns, new object[] { 9, "old" });
            AddJob(new ControlTableRow { TransId = "1", OracleDatabase = "NOPE", OracleTableName = "SRC_EMP", PostgraceTableName = "PUBLIC.STG_OK" });
            // Job 2 uses the same target as job 1, so its success shows that job 1's failure
            // didn't stop the run.
            AddJob(new ControlTableRow { TransId = "2", OracleTableName = "SRC_EMP", PostgraceTableName = "PUBLIC.STG_OK" });
            AddJob(new ControlTableRow { TransId = "3", OracleTableName = "SRC_EMP", PostgraceTableName = "PUBLIC.STG_EMP", MainTable = "PUBLIC.EMP", TransferMode = "INSERT_ONLY" });
            AddJob(new ControlTableRow { TransId = "4", OracleTableName = "SRC_EMP", PostgraceTableName = "PUBLIC.STG_EMP", MainTable = "PUBLIC.EMP", TransferMode = "MERGE" });
            AddJob(new ControlTableRow { TransId = "5", OracleTableName = "SRC_EMP", PostgraceTableName = "PUBLIC.STG_EMP", MainTable = "PUBLIC.EMP", IsActive = "NO" });

            RunAllTransfers();

            Assert.Equal(new[]
            {
                "1,ERROR: Oracle database 'NOPE' not configured,True",
                "2,SUCCESS,True",
                "3,ERROR: Transfer failed for 'PUBLIC.STG_EMP': PrimaryKeyColumn is required for INSERT_ONLY mode,True",
                "4,ERROR: Transfer failed for 'PUBLIC.STG_EMP': Invalid transfer mode: MERGE. Must be 'TRUNCATE_INSERT' or 'INSERT_ONLY',True",
                "5,,False"
            }, ControlLog());
            Assert.Equal(new[] { "1,Ann", "2,Bob" }, Rows(TargetDb1, "SELECT * FROM STG_OK ORDER BY ID"));
            // Jobs 3 and 4 failed, and staging and main keep their stale rows, so a failing job
            // leaves its targets unchanged.
            Assert.Equal(new[] { "8,stale" }, Rows(TargetDb1, "SELECT * FROM STG_EMP"));
            Assert.Equal(new[] { "9,old" }, Rows(TargetDb1, "SELECT * FROM EMP"));
        }

        [Fact]
        public void RunFailsWhenTheControlTableCannotBeRead()
        {
            // Hides the control table so that reading it fails.
            Execute(Fenrino, "ALTER TABLE ORACLE_TO_POSTGRACE RENAME TO ORACLE_TO_POSTGRACE_AWAY");
            try
            {
                Assert.ThrowsAny<Exception>(() => RunAllTransfers());
            }
            finally
            {
                // Restores the table, because each test's constructor truncates
                // ORACLE_TO_POSTGRACE and would fail without it.
                Execute(Fenrino, "ALTER TABLE ORACLE_TO_POSTGRACE_AWAY RENAME TO ORACLE_TO_POSTGRACE");
            }
        }
    }
}
