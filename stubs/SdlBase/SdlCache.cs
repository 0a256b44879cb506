// Part of the SdlBase stand-in (see SdlDB.cs): the cached settings and lookups CutKeycard reads.
using System;
using System.Configuration;
using System.Data;
using SdlBase.LordaliaWCF;

namespace SdlBase
{
    public class SdlCache
    {
        public static SdlInterface Interfaces;
        public static int ActiveVenueID;
        public static string ActiveVenueTimeArrive;
        public static string ActiveVenueTimeDepart;
        public static SdlUser ActiveUser;
        public static int ActiveUserID;

        /// <summary>
        /// Loads the interface settings, the first venue and the first user from SdlDB.DBServer.
        /// Its callers don't tell what the flag selects; this stand-in loads the same either way.
        /// </summary>
        public SdlCache(bool pFlag)
        {
            DataRow row = SdlDB.DBServer.GetRow("SELECT * FROM SdInterfaces");
            Interfaces = row == null ? null : new SdlInterface
            {
                KeyCardProvider = Convert.ToInt32(row["KeyCardProvider"]),
                AllowDuplicateKeyCards = Convert.ToBoolean(row["AllowDuplicateKeyCards"]),
                KeyCardHostName = Convert.ToString(row["KeyCardHostName"]),
                KeyCardPortNumber = Convert.ToInt32(row["KeyCardPortNumber"]),
                KeyCardDeviceID = Convert.ToInt32(row["KeyCardDeviceID"]),
                KeyCardUserType = Convert.ToString(row["KeyCardUserType"]),
                KeyCardUserGroup = Convert.ToString(row["KeyCardUserGroup"])
            };

            row = SdlDB.DBServer.GetRow("SELECT * FROM SdVenues ORDER BY VenueID");
            ActiveVenueID = row == null ? 0 : Convert.ToInt32(row["VenueID"]);
            ActiveVenueTimeArrive = row == null ? null : row["TimeArrive"] as string;
            ActiveVenueTimeDepart = row == null ? null : row["TimeDepart"] as string;

            row = SdlDB.DBServer.GetRow("SELECT * FROM SdUsers ORDER BY UserID");
            ActiveUserID = row == null ? 0 : Convert.ToInt32(row["UserID"]);
            ActiveUser = row == null ? null : new SdlUser { Lastname = Convert.ToString(row["Lastname"]) };
        }

        /// <summary>
        /// The room's name, or an empty string when there is no such product.
        /// </summary>
        public static string GetProductName(int pProductID)
        {
            DataRow row = SdlDB.DBServer.GetRow("SELECT Name FROM SdProducts WHERE ProductID = @p0", pProductID);
            return row == null ? string.Empty : Convert.ToString(row["Name"]);
        }

        public static SdlContact GetContact(int pContactID)
        {
            DataRow row = SdlDB.DBServer.GetRow("SELECT * FROM SdContacts WHERE ContactID = @p0", pContactID);
            if (row == null)
                return null;
            return new SdlContact
            {
                ContactID = Convert.ToInt32(row["ContactID"]),
                Firstname = Convert.ToString(row["Firstname"]),
                Lastname = Convert.ToString(row["Lastname"])
            };
        }
    }

    public static class WebConfigManager
    {
        /// <summary>
        /// appSettings "Download_Path": the folder polled for the request file, ending in a slash.
        /// </summary>
        public static string Download_Path
        {
            get { return ConfigurationManager.AppSettings["Download_Path"]; }
        }
    }
}
