/*
 * Copies client records from one database to another on the local SQL Server Express instance,
 * logging progress to a file. It lists every database, then picks a source and a target by
 * matching parts of their names. One batched transaction then copies the base record table and two
 * child tables from source to target. Each of the three stages catches and logs its own
 * exceptions, so a failed stage leaves later stages running with whatever names were found,
 * possibly empty.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace SOCTransfer
{
    public class Logger
    {
        /// <summary>
        /// Opens the log file in append mode on every call, adds one line and closes it again, so
        /// earlier runs stay in the file.
        /// </summary>
        public static void WriteLog(string message)
        {
            using (StreamWriter outputFile = new StreamWriter("C:\\SOCMigrationLog.log", true))
            {
                outputFile.WriteLine(message);
            }
        }

    }

    class Program
    {

        static void Main(string[] args)
        {
            string machineName = System.Environment.MachineName;
            // Targets the named instance on this machine and signs in with the current Windows
            // account.
            string connectionString = "Data Source=" + machineName + "\\SQLEXPRESS; Persist Security Info=True; Integrated Security=SSPI;";
            string sqlTransferFromDb = "";
            string sqlTransferToDb = "";

            List<string> lstDbList = new List<string>();



            Console.WriteLine("Checking Database list......");
            Logger.WriteLog("Checking Database list......");
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (SqlCommand command = new SqlCommand("SELECT name from sys.databases", conn))
                    {
                        Console.WriteLine("Done..");
                        Console.WriteLine("Database List:");
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // The names are kept in server order, and the matching below
                                // depends on that order.
                                lstDbList.Add(reader[0].ToString());
                                Console.WriteLine(reader[0].ToString());
                                Logger.WriteLog(reader[0].ToString());
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.WriteLog(ex.Message);
            }



            try
            {
                //collect the from and to database name
                string[] dbNames = lstDbList.ToArray();
                // If several names match, the last one in the list becomes the target.
                for (int i = 0; i < dbNames.Length; i++)
                {
                    if (dbNames[i].Contains("SOC_Epi_Info_V2"))
                    {
                        sqlTransferToDb = dbNames[i];
                    }
                }

                // If no name matched, the target is still empty, IndexOf returns -1 and the
                // assignment throws. The catch below logs that and skips choosing a source.
                int index = Array.IndexOf(dbNames, sqlTransferToDb);
                // The target also matches the broader source pattern, so it is blanked out here.
                // For names ending in _V1 and _V2, the target is _V2 and the source becomes _V1.
                dbNames[index] = "NA";

                for (int i = 0; i < dbNames.Length; i++)
                {
                    if (dbNames[i].Contains("SOC_Epi_Info_"))
                    {
                        sqlTransferFromDb = dbNames[i];
                    }
                }

                Console.WriteLine("Data Migration From:");
                Console.WriteLine(sqlTransferFromDb);
                Console.WriteLine("Data Migration To:");
                Console.WriteLine(sqlTransferToDb);
                Logger.WriteLog(sqlTransferFromDb);
                Logger.WriteLog(sqlTransferToDb);

            }
            catch (System.Exception ex)
            {
                Logger.WriteLog(ex.Message);
            }

            try
            {
                // Doubling a closing bracket lets a name sit inside [ ] in SQL Server even if it
                // contains "]".
                string escapedToDb = sqlTransferToDb.Replace("]", "]]");
                string escapedFromDb = sqlTransferFromDb.Replace("]", "]]");

                using (SqlConnection connInsert = new SqlConnection(connectionString))
                {
                    // XACT_ABORT makes any runtime error roll back the whole transaction, so the
                    // target never receives only part of the copy. IDENTITY_INSERT lets the source
                    // UniqueKey values be written into the target identity column. It is turned
                    // off before the next inserts because only one table per session may have it
                    // on. The base table is copied before the two child tables, and each child
                    // table is filled from a differently numbered source table.
                    using (SqlCommand commandInsert = new SqlCommand("SET XACT_ABORT ON; BEGIN TRANSACTION; SET IDENTITY_INSERT [" + escapedToDb + "].[dbo].[ClientData] ON; " +
                                                                     "INSERT INTO [" + escapedToDb + "].[dbo].[ClientData](UniqueKey, RECSTATUS, GlobalRecordId, FirstSaveLogonName, " +
                                                                     "FirstSaveTime, LastSaveLogonName, LastSaveTime) SELECT UniqueKey, RECSTATUS, GlobalRecordId, FirstSaveLogonName, " +
                                                                     "FirstSaveTime, LastSaveLogonName, LastSaveTime FROM [" + escapedFromDb + "].[dbo].[ClientData]; " +
                                                                     "SET IDENTITY_INSERT [" + escapedToDb + "].[dbo].[ClientData] OFF; " +

                                                                     "INSERT INTO [" + escapedToDb + "].[dbo].[ClientData8] " +
                                                                     "(GlobalRecordId, CLIENTNAMEF, CLIENTNAMEL, CLIENTID," +
                                                                     "CLIENTSSN, CLIENTCOUNTY, CLIENTMAILADDRESS1, CLIENTMAILADDRESS2, CLIENTMAILADDRESS4)" +
                                                                     "SELECT GlobalRecordId, CLIENTNAMEF, CLIENTNAMEL, CLIENTID, CLIENTSSN, CLIENTCOUNTY, CLIENTMAILADDRESS1, CLIENTMAILADDRESS2, CLIENTMAILADDRESS4 FROM [" + escapedFromDb + "].[dbo].[ClientData18]; " +

                                                                     "INSERT INTO [" + escapedToDb + "].[dbo].[ClientData10](GlobalRecordId, CLIENTDOB)" +
                                                                     "SELECT GlobalRecordId, CLIENTDOB FROM [" + escapedFromDb + "].[dbo].[ClientData20]; COMMIT TRANSACTION; " , connInsert))
                    {
                        connInsert.Open();
                        int iResultInsert = commandInsert.ExecuteNonQuery();

                        if (iResultInsert < 0)
                        {
                            Console.WriteLine("Error inserting data into Database!");
                        }
                        else
                        {
                            Console.WriteLine("Datahas been migrated from Version 1 to Verson 2. Press any key to continue......");
                        }
                    }

                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error inserting data into Database! Please close window.");
                Logger.WriteLog(ex.Message);
            }



            // Keeps the console window open until a key is pressed, even after an error.
            Console.ReadKey();
        }
    }
}
