// Stand-in for the maker's base data library SdlBase (not to be had): only the members that
// CutKeycard calls, backed by a SQLite database (schema.sql) through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;
using SdlBase.LordaliaWCF;
using SdlBase.LordaliaWCF.Enums;

namespace SdlBase
{
    public class SdlDB
    {
        public enum LogType { Debug, Comm }

        public static SdlDB DBServer;
        public static bool Active;

        private readonly SqliteConnection mConnection;

        /// <summary>
        /// Opens the database of connection string "SdlDB" in the application's config file.
        /// </summary>
        public SdlDB(ShAppTypes pAppType)
        {
            mConnection = new SqliteConnection(ConfigurationManager.ConnectionStrings["SdlDB"].ConnectionString);
            mConnection.Open();
            DBServer = this;
        }

        /// <summary>
        /// The booking with its contact in Contacts, or null when there is no such row.
        /// </summary>
        public SdhReservation LoadReservation1(int pReservationID)
        {
            DataRow row = GetRow("SELECT * FROM SdReservations WHERE ReservationID = @p0", pReservationID);
            if (row == null)
                return null;

            SdhReservation res = new SdhReservation
            {
                ReservationID = Convert.ToInt32(row["ReservationID"]),
                ContactID = Convert.ToInt32(row["ContactID"]),
                ProductID = Convert.ToInt32(row["ProductID"]),
                DateArrival = Convert.ToDateTime(row["DateArrival"]),
                DateDeparture = Convert.ToDateTime(row["DateDeparture"]),
                ETA = Convert.ToString(row["ETA"]),
                ETD = Convert.ToString(row["ETD"]),
                StartTime = Convert.ToString(row["StartTime"]),
                EndTime = Convert.ToString(row["EndTime"]),
                KeyCardCreated = Convert.ToBoolean(row["KeyCardCreated"]),
                Contacts = new List<SdlContact>()
            };
            SdlContact contact = SdlCache.GetContact(res.ContactID);
            if (contact != null)
                res.Contacts.Add(contact);
            return res;
        }

        /// <summary>
        /// Runs the statement as given, with the values bound to @p0, @p1, ...
        /// </summary>
        public void SetDataSet1(string pSql, params object[] pValues)
        {
            using (SqliteCommand command = createCommand(pSql, pValues))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// The first row of the query, or null. The values are bound to @p0, @p1, ...
        /// </summary>
        internal DataRow GetRow(string pSql, params object[] pValues)
        {
            using (SqliteCommand command = createCommand(pSql, pValues))
            {
                DataTable table = new DataTable();
                using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
                    adapter.Fill(table);
                return table.Rows.Count > 0 ? table.Rows[0] : null;
            }
        }

        private SqliteCommand createCommand(string pSql, object[] pValues)
        {
            SqliteCommand command = new SqliteCommand(pSql, mConnection);
            for (int i = 0; i < pValues.Length; i++)
                command.Parameters.AddWithValue("@p" + i, pValues[i]);
            return command;
        }

        public static string SQLBoolean(bool pValue)
        {
            return pValue ? "1" : "0";
        }

        public static void WriteLog(string pMessage, LogType pType)
        {
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + pType + "] " + pMessage);
        }

        public static void WriteLog(Exception pException, LogType pType)
        {
            WriteLog(pException.ToString(), pType);
        }
    }
}
