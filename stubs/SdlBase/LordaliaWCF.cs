// Part of the SdlBase stand-in (see SdlDB.cs): the data types and enums CutKeycard uses.
using System;
using System.Collections.Generic;

namespace SdlBase.LordaliaWCF
{
    public class SdhReservation
    {
        public int ReservationID { get; set; }
        public int ContactID { get; set; }
        public int ProductID { get; set; }
        public DateTime DateArrival { get; set; }
        public DateTime DateDeparture { get; set; }
        public string ETA { get; set; }
        public string ETD { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public bool KeyCardCreated { get; set; }
        public List<SdlContact> Contacts { get; set; }
    }

    public class SdlContact
    {
        public int ContactID { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
    }

    public class SdlUser
    {
        public string Lastname { get; set; }
    }

    /// <summary>
    /// The lock system settings: the one row of SdInterfaces.
    /// </summary>
    public class SdlInterface
    {
        public int KeyCardProvider { get; set; }
        public bool AllowDuplicateKeyCards { get; set; }
        public string KeyCardHostName { get; set; }
        public int KeyCardPortNumber { get; set; }
        public int KeyCardDeviceID { get; set; }
        public string KeyCardUserType { get; set; }
        public string KeyCardUserGroup { get; set; }
    }
}

namespace SdlBase.LordaliaWCF.Enums
{
    public enum ShAppTypes { sh_app_api }

    public enum KeyCardProvider
    {
        SALTO = 1,
        VINGCARD = 2,
        ADEL = 3,
        MIWA = 4,
        HOTELTRONIX = 5
    }
}
