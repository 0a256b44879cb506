/*
 * Cuts a guest key card for one reservation. It first makes sure the database connection and cache
 * exist, and stops if key cards are switched off. It then passes the reservation ID to the
 * CheckInGuest of the encoder type set in SdlCache.Interfaces.KeyCardProvider and logs the text
 * that comes back. Every failure ends in a debug log entry, not an exception to the caller.
 */
using System;
using SdlBase;
using SdlBase.LordaliaWCF.Enums;
using static SdlBase.SdlDB;

namespace CutKeycard
{
    static class CutKeycard
    {
        public static void CutKey(int pReservationID)
        {
            try
            {
                createServer();

                if (!SuhVingCardInterface.KeyCardActive())
                    return;

                SdlDB.WriteLog("Cutting card for Folio " + pReservationID.ToString() + ".", LogType.Debug);
                string ret_data = "";
                // Each CheckInGuest returns "" when it stops early and otherwise a status or error
                // text. A provider value with no case here leaves ret_data empty.
                switch (SdlCache.Interfaces.KeyCardProvider)
                {
                    case (int)KeyCardProvider.SALTO:
                        ret_data = SuhSaltoCardInterface.CheckInGuest(pReservationID);
                        break;
                    case (int)KeyCardProvider.VINGCARD:
                        ret_data = SuhVingCardInterface.CheckInGuest(pReservationID);
                        break;
                    case (int)KeyCardProvider.ADEL:
                        ret_data = SuhAdelCardInterface.CheckInGuest(pReservationID);
                        break;
                    case (int)KeyCardProvider.MIWA:
                        ret_data = Miwa.CheckInGuest(pReservationID);
                        break;
                    case (int)KeyCardProvider.HOTELTRONIX:
                        ret_data = HotelTronix.CheckInGuest(pReservationID);
                        break;
                }

                if (string.IsNullOrEmpty(ret_data))
                    SdlDB.WriteLog("Cutting card completed.", LogType.Debug);
                else
                    SdlDB.WriteLog(ret_data, LogType.Debug);

            }
            catch (Exception ex)
            {
                SdlDB.WriteLog(ex, LogType.Debug);
            }
        }

        /// <summary>
        /// Setup runs only while DBServer is null, and the cache is loaded after the connection and
        /// the Active flag are set. Errors are logged and swallowed, so CutKey carries on and
        /// reports any later failure itself.
        /// </summary>
        private static void createServer()
        {
            try
            {
                if (SdlDB.DBServer == null)
                {
                    SdlDB.WriteLog("Establishing Server Connection.", LogType.Debug);
                    new SdlDB(ShAppTypes.sh_app_api);
                    SdlDB.Active = true;
                    SdlDB.WriteLog("Loading Cache.", LogType.Debug);
                    new SdlCache(false);
                }
            }
            catch (Exception ex)
            {
                SdlDB.WriteLog(ex, LogType.Debug);
            }
        }
    }
}
