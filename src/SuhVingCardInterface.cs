using SdlBase;

namespace CutKeycard
{
    /// <summary>
    /// VingCard encoders take the framed request and answer that HotelTronix speaks; only the
    /// encoder address differs.
    /// </summary>
    public class SuhVingCardInterface
    {
        /// <summary>
        /// True when the interface settings name a lock system.
        /// </summary>
        public static bool KeyCardActive()
        {
            return SdlCache.Interfaces.KeyCardProvider > 0;
        }

        /// <summary>
        /// The address is registry value VingCardID under the venue key, else KeyCardDeviceID as
        /// two digits, else "00".
        /// </summary>
        public static string CheckInGuest(int pResID)
        {
            return HotelTronix.CheckInGuest(pResID, () => HotelTronix.getCardID("VingCardID"));
        }
    }
}
