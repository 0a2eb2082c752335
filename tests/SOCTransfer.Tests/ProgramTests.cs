/*
 * Runs the built SOCTransfer program as a child process against freshly built databases, then
 * checks its console output, its log file and the rows it leaves in the target database. Each test
 * first calls MakeDatabases to reset the data folder, then Run, then reads tables back through
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SOCTransfer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Column lists shared by the source and target tables, so both sides of each table pair
        /// have the same columns in the same order.
        /// </summary>
        const string Keys = "UniqueKey, RECSTATUS, GlobalRecordId, FirstSaveLogonName, FirstSaveTime, LastSaveLogonName, LastSaveTime";
        const string Names = "GlobalRecordId, CLIENTNAMEF, CLIENTNAMEL, CLIENTID, CLIENTSSN, CLIENTCOUNTY, CLIENTMAILADDRESS1, CLIENTMAILADDRESS2, CLIENTMAILADDRESS4";
        const string Births = "GlobalRecordId, CLIENTDOB";
        static readonly string ConnectionString = "Data Source=" + Environment.MachineName + "\\SQLEXPRESS; Integrated Security=SSPI;";
        static readonly string Data = Environment.GetEnvironmentVariable("SQLEXPRESS_DATA");

        /// <summary>
        /// Flattens every row into its values joined by "|", in reader order, so two tables can be
        /// compared as plain string lists.
        /// </summary>
        static List<string> Execute(string sql)
        {
            var rows = new List<string>();
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                using (var reader = new SqlCommand(sql, conn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Deletes every .db file in the data folder, so no table survives from an earlier test.
        /// Source V1 gets two linked records (keys 5 and 8, RECSTATUS 1 and 0) across three tables.
        /// Target V2 gets empty tables, with ClientData10 left out when the flag is false.
        /// </summary>
        static void MakeDatabases(bool withClientData10)
        {
            foreach (string file in Directory.GetFiles(Data, "*.db"))
            {
                File.Delete(file);
            }
            File.WriteAllBytes(Path.Combine(Data, "SOC_Epi_Info_V1.db"), new byte[0]);
            File.WriteAllBytes(Path.Combine(Data, "SOC_Epi_Info_V2.db"), new byte[0]);
            Execute("CREATE TABLE [SOC_Epi_Info_V1].[ClientData](" + Keys + "); " +
                    "CREATE TABLE [SOC_Epi_Info_V1].[ClientData18](" + Names + "); " +
                    "CREATE TABLE [SOC_Epi_Info_V1].[ClientData20](" + Births + "); " +
                    "INSERT INTO [SOC_Epi_Info_V1].[ClientData] VALUES (5, 1, 'g5', 'a', 't', 'b', 'u'), (8, 0, 'g8', 'c', 'v', 'd', 'w'); " +
                    "INSERT INTO [SOC_Epi_Info_V1].[ClientData18] VALUES ('g5', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H'), ('g8', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P'); " +
                    "INSERT INTO [SOC_Epi_Info_V1].[ClientData20] VALUES ('g5', '1990-01-01'), ('g8', '1991-02-02'); " +
                    "CREATE TABLE [SOC_Epi_Info_V2].[ClientData](" + Keys + "); " +
                    "CREATE TABLE [SOC_Epi_Info_V2].[ClientData8](" + Names + "); " +
                    (withClientData10 ? "CREATE TABLE [SOC_Epi_Info_V2].[ClientData10](" + Births + ");" : ""));
        }

        static (string output, string log) Run()
        {
            // A new empty folder per run keeps each run's working directory apart from earlier
            // ones.
            string folder = Directory.CreateTempSubdirectory().FullName;
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SOCTransfer.dll"));
            using (var process = Process.Start(start))
            {
                // Reading output to the end before waiting keeps a full output pipe from blocking
                // the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Path.Combine returns the second path when it is rooted, so on Windows this reads
                // the fixed log path rather than a file in the temp folder.
                return (output, File.ReadAllText(Path.Combine(folder, "C:\\SOCMigrationLog.log")));
            }
        }

        [Fact]
        public void MigratesClientRecordsWithTheirKeys()
        {
            MakeDatabases(true);

            var (output, log) = Run();

            Assert.Contains("Database List:\nSOC_Epi_Info_V1\nSOC_Epi_Info_V2\nData Migration From:\nSOC_Epi_Info_V1\nData Migration To:\nSOC_Epi_Info_V2\nDatahas been migrated", output);
            // Every source table must match its renamed target row for row, so the record with
            // RECSTATUS 0 must be copied as well as the one with 1.
            foreach (var (from, to) in new[] { ("ClientData", "ClientData"), ("ClientData18", "ClientData8"), ("ClientData20", "ClientData10") })
            {
                Assert.Equal(Execute("SELECT * FROM [SOC_Epi_Info_V1].[" + from + "]"), Execute("SELECT * FROM [SOC_Epi_Info_V2].[" + to + "]"));
            }
            Assert.Contains("SOC_Epi_Info_V1\nSOC_Epi_Info_V2\nSOC_Epi_Info_V1\nSOC_Epi_Info_V2\n", log);
        }

        [Fact]
        public void ReportsAFailedCopy()
        {
            MakeDatabases(false);

            var (output, log) = Run();

            Assert.EndsWith("Error inserting data into Database! Please close window.\n", output);
            Assert.Contains("no such table: SOC_Epi_Info_V2.ClientData10", log);
            // The target ClientData stays empty, so the failed run must not leave behind rows it
            // had already inserted.
            Assert.Empty(Execute("SELECT * FROM [SOC_Epi_Info_V2].[ClientData]"));
        }
    }
}
