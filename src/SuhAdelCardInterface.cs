/*
 * Cuts a key card through a native library, AdelDll\MainDll.dll, called by platform invoke.
 * CheckInGuest validates the reservation, opens a library session with Init using settings from
 * SdlCache and the registry, and writes a new key with NewKey. When NewKey returns 0 it marks
 * KeyCardCreated. Non-zero library results become readable text through getFailReason, and
 * endsession closes the session whenever Init has been called. Publisher and TMPublisher give the
 * numbers sent to Init for the configured encoder types.
 */
using System;
using SdlBase;
using SdlBase.LordaliaWCF;
using static SdlBase.SdlDB;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CutKeycard
{
    public class SuhAdelCardInterface
    {
        public enum Software
        {
            Lock3200 = 1,
            lock3200k = 2,
            lock4200 = 3,
            lock4200d = 4,
            lock5200 = 5,
            Lock6200 = 6,
            lock7200 = 7,
            lock7200d = 8,
            lock9200 = 9,
            lock9200t = 10
        }

        /// <summary>
        /// getTMPublisherID matches these names exactly against KeyCardUserGroup.
        /// </summary>
        public enum TMPublisher
        {
            ds9097e = 1,
            ds9097u = 5
        }

        /// <summary>
        /// getPublisherID matches these names exactly against KeyCardUserType.
        /// </summary>
        public enum Publisher
        {
            manualdistributionMachine = 0,
            AutomaticPublishingmachine = 1,
            msr206 = 2
        }

        /// <summary>
        /// A result of 0 from Init and NewKey means success; other values are looked up in
        /// getFailReason.
        /// </summary>
        [DllImport("AdelDll\\MainDll.dll")]
        static extern int Init(int software, char[] server, char[] username, int port, int encoders, int tmencoder);

        [DllImport("AdelDll\\MainDll.dll")]
        static extern int endsession();

        [DllImport("AdelDll\\MainDll.dll")]
        static extern int NewKey(char[] room,
                                                    char[] gate,
                                                    char[] stime,
                                                    char[] guestname,
                                                    char[] guestid,
                                                    int overflag,
                                                    out long cardno,
                                                    char[] Track1,
                                                    char[] Track2,
                                                    int breakfast
                                                    );

        [DllImport("AdelDll\\MainDll.dll")]
        static extern int Dupkey(char[] room,
                                                    char[] gate,
                                                    char[] stime,
                                                    char[] guestname,
                                                    char[] guestid,
                                                    int overflag,
                                                    out long cardno,
                                                    char[] Track1,
                                                    char[] TRACK2
                                                    );

        #region Nordic Template

        /// <summary>
        /// Returns "" on success or when a guard stops it, and an error text otherwise.
        /// </summary>
        public static string CheckInGuest(int pResID)
        {
            string error = "";
            bool session = false;
            try
            {
                if (pResID <= 0)
                    return error;
                if (!SuhVingCardInterface.KeyCardActive())
                    return error;

                SdhReservation res = DBServer.LoadReservation1(pResID);

                // Stops with "" unless the reservation has a contact, the stay is 1 to 31 days
                // long, and the venue has arrival and departure times. Arriving on the 1st and
                // leaving on the 3rd is 2 days and passes; a same-day stay is 0 and fails.
                if (res == null || res.ReservationID <= 0 || res.Contacts == null || res.Contacts.Count <= 0 || (res.DateDeparture - res.DateArrival).Days <= 0 || (res.DateDeparture - res.DateArrival).Days > 31 || SdlCache.ActiveVenueTimeArrive == null || SdlCache.ActiveVenueTimeDepart == null)
                    return error;

                if (!SdlCache.Interfaces.AllowDuplicateKeyCards && res.KeyCardCreated)
                    return "Re-cut of key cards not permitted.";

                long card_no = 0;
                
                int result = -1;
                // Init gets the software number from the registry value VingCardID, the host, the
                // active user's last name, the port, and the encoder numbers mapped from
                // KeyCardUserType and KeyCardUserGroup.
                result = Init(getVingCardID(), SdlCache.Interfaces.KeyCardHostName.ToCharArray(), SdlCache.ActiveUser.Lastname.ToCharArray(), SdlCache.Interfaces.KeyCardPortNumber, getPublisherID(SdlCache.Interfaces.KeyCardUserType), getTMPublisherID(SdlCache.Interfaces.KeyCardUserGroup));
                session = true;
                if (result == 0)
                {
                    // The time text is the arrival date as yyyyMMdd, the venue arrival time, the
                    // departure date as yyyyMMdd and the venue departure time, with colons
                    // removed. With "14:00" and "11:00" that is 8+4+8+4 = 24 characters. The
                    // reservation's own start and end times are not used.
                    char[] data = (res.DateArrival.ToString("yyyyMMdd") + SdlCache.ActiveVenueTimeArrive.Replace(":", "") + res.DateDeparture.ToString("yyyyMMdd") + SdlCache.ActiveVenueTimeDepart.Replace(":", "")).ToCharArray();
                    char[] product_id = SdlCache.GetProductName(res.ProductID).ToCharArray();
                    // The room is the product name and the gate list is fixed. The key goes to the
                    // first contact, with that contact's ID as the guest ID.
                    char[] gate_id = "010203".ToCharArray();
                    char[] name = (res.Contacts[0].Firstname + " " + res.Contacts[0].Lastname).ToCharArray();
                    char[] contactID = res.Contacts[0].ContactID.ToString().ToCharArray();
                    char[] track1 = "".ToCharArray();
                    char[] track2 = "".ToCharArray();
                    result = NewKey(product_id, gate_id, data, name, contactID, 1, out card_no, track1, track2, 0);

                    if (result == 0)
                    {
                        // Unlike the TCP encoders, this path sets the flag on every successful
                        // encode, re-cuts included.
                        string sql = "UPDATE SdReservations SET KeyCardCreated=" + SdlDB.SQLBoolean(true) + " WHERE ReservationID = " + res.ReservationID.ToString();
                        DBServer.SetDataSet1(sql);
                    }
                    else
                        error = getFailReason(result) + " !";
                }
                else
                    error = getFailReason(result) + " !";
            }
            catch (Exception ex)
            {
                // The exception's message goes back to CutKey, which logs it instead of a
                // completed cut.
                SdlDB.WriteLog(ex, LogType.Comm);
                error = ex.Message;
            }
            finally
            {
                // Reached after a failed Init, after an encode attempt and after an exception
                // once Init has been called.
                if (session)
                    endsession();
            }

            return error;
        }

        /// <summary>
        /// Case-sensitive match on the enum names: "ds9097e" gives 1, "ds9097u" gives 5, and
        /// anything else, null included, gives 0.
        /// </summary>
        private static int getTMPublisherID(string pKeyCardUserGroup)
        {
            if (pKeyCardUserGroup == TMPublisher.ds9097e.ToString())
                return (int)TMPublisher.ds9097e;
            else if (pKeyCardUserGroup == TMPublisher.ds9097u.ToString())
                return (int)TMPublisher.ds9097u;
            
            return 0;
        }

        /// <summary>
        /// Same exact matching: "AutomaticPublishingmachine" gives 1 and "msr206" gives 2. Both
        /// "manualdistributionMachine" and unmatched text give 0.
        /// </summary>
        private static int getPublisherID(string pKeyCardUserType)
        {
            if (pKeyCardUserType == Publisher.AutomaticPublishingmachine.ToString())
                return (int)Publisher.AutomaticPublishingmachine;
            else if (pKeyCardUserType == Publisher.manualdistributionMachine.ToString())
                return (int)Publisher.manualdistributionMachine;
            else if (pKeyCardUserType == Publisher.msr206.ToString())
                return (int)Publisher.msr206;
            
            return 0;
        }

        /// <summary>
        /// Maps library result codes 1 to 32 to text; any other code gives "".
        /// </summary>
        private static string getFailReason(int pData)
        {
            switch(pData)
	        {
                case 1 :
                    return "read-write error/Data Errors";
                case 2 :
                    return "Card is corrupted";
                case 3 :
                    return "No card";
                case 4 :
                    return "Serial Port Error";
                case 5 :
                    return "Card is replaced";
                case 6 :
                    return "not new card";
                case 7 :
                    return "Card is new card";
                case 8 :
                    return "non-this system card";
                case 9 :
                    return "not guest card";
                case 10:
                    return "not a membership card";
                case 11:
                    return "Password Error";
                case 12:
                    return "no opening records";
                case 13:
                    return "Incorrect card type";
                case 14:
                    return "ParametersNumber of Errors";
                case 15:
                    return "User Cancel action (press <ESC> key)";
                case 16:
                    return "Wait Timeout";
                case 17:
                    return "Card Error";
                case 18:
                    return "card is a blank card or card error";
                case 19:
                    return "reserved (forward compatible)";
                case 20:
                    return "Not calling init function";
                case 21:
                    return "This version of the lock software is not supported";
                case 22:
                    return "Connection (lock system database) error";
                case 23:
                    return "door lock system parameter does not exist";
                case 24:
                    return "Initialization Failure";
                case 25:
                    return "guests live/designate guest does not exist";
                case 26:
                    return "Guest room full";
                case 27:
                    return "no record of this card";
                case 28:
                    return "No call to Setport function";
                case 29:
                    return "Invalid room number";
                case 30:
                    return "Wrong time range";
                case 31:
                    return "card number already exists, cannot be registered (LOCK9200)";
                case 32:
                    return "Call 33 not supported-Invalid authorization code, error or expiration of authorization code";
                default:
                    return "";
	        }
        }

        /// <summary>
        /// Reads the registry value VingCardID under the venue key, creating the key when missing.
        /// A missing or non-numeric value leaves 0, because TryParse sets 0 on failure.
        /// </summary>
        private static int getVingCardID()
        {
            int id = 0;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lordalia\LO" + SdlCache.ActiveVenueID.ToString(), true);

            if (key == null)
                key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\LO" + SdlCache.ActiveVenueID.ToString());

            if (key != null)
            {
                object card_id = key.GetValue("VingCardID");
                if (card_id != null)
                    int.TryParse(card_id.ToString(), out id);
                key.Close();
            }
            return id;
        }

        #endregion
    }
}
