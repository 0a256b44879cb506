using Microsoft.Win32;
using Mono.Data.Sqlite;
using SdlBase;
using SdlBase.LordaliaWCF.Enums;
using System;
using System.Configuration;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CutKeycard.Tests
{
    /// <summary>
    /// The hotel the tests run in: a fresh working folder with the database and download folder
    /// that src/App.config names, the booking and settings, and the service's log (its console).
    /// </summary>
    static class Hotel
    {
        public static readonly string RequestFile = WebConfigManager.Download_Path + "cutkeycard.dat";
        private static readonly StringWriter mLog = new StringWriter();

        static Hotel()
        {
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cutkeycard-" + Guid.NewGuid().ToString("N"))).FullName;
            Directory.CreateDirectory(WebConfigManager.Download_Path);
            Execute(schema);
            Console.SetOut(TextWriter.Synchronized(mLog));
        }

        public static string Log
        {
            get { return mLog.ToString(); }
        }

        /// <summary>
        /// Booking 1 (Anna Hansen, room 101, two nights from 14:00 to 11:00) in venue 77 with
        /// registry value VingCardID "03", one user, and the settings for pProvider at
        /// 127.0.0.1:pPort. The log is cleared, and the next cut connects and loads the cache anew.
        /// </summary>
        public static void Seed(KeyCardProvider pProvider, int pPort = 0, bool pKeyCardCreated = false)
        {
            Execute(@"DELETE FROM SdReservations; DELETE FROM SdContacts; DELETE FROM SdProducts;
                      DELETE FROM SdInterfaces; DELETE FROM SdVenues; DELETE FROM SdUsers;
                      INSERT INTO SdContacts VALUES (5, 'Anna', 'Hansen');
                      INSERT INTO SdProducts VALUES (9, '101');
                      INSERT INTO SdReservations VALUES (1, 5, 9, '2027-01-10', '2027-01-12', '14:00', '11:00', '14:00', '11:00', @created);
                      INSERT INTO SdInterfaces VALUES (@provider, 0, '127.0.0.1', @port, 7, 'msr206', 'ds9097u');
                      INSERT INTO SdVenues VALUES (77, '14:00', '11:00');
                      INSERT INTO SdUsers VALUES (42, 'Reception');",
                    "@created", pKeyCardCreated, "@provider", (int)pProvider, "@port", pPort);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\LO77").SetValue("VingCardID", "03");
            SdlDB.DBServer = null;
            mLog.GetStringBuilder().Clear();
        }

        public static bool KeyCardCreated
        {
            get { return Convert.ToBoolean(Execute("SELECT KeyCardCreated FROM SdReservations WHERE ReservationID = 1")); }
        }

        /// <summary>
        /// Runs pSql on the database with pParameters given as name, value, name, value, ... and
        /// returns the first value it selects.
        /// </summary>
        public static object Execute(string pSql, params object[] pParameters)
        {
            using (SqliteConnection connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["SdlDB"].ConnectionString))
            using (SqliteCommand command = new SqliteCommand(pSql, connection))
            {
                connection.Open();
                for (int i = 0; i < pParameters.Length; i += 2)
                    command.Parameters.AddWithValue((string)pParameters[i], pParameters[i + 1]);
                return command.ExecuteScalar();
            }
        }
    }
}
