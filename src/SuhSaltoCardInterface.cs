using SdlBase;
using SdlBase.LordaliaWCF;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static SdlBase.SdlDB;

namespace CutKeycard
{
    /// <summary>
    /// Sends one encode request to the Salto server over TCP: STX, fields separated by 0xB3, ETX,
    /// LRC. The server answers ACK (or NAK for a bad LRC), then a frame whose first field echoes
    /// the command, or an error code. Returns an empty string when no answer frame arrives.
    /// </summary>
    public class SuhSaltoCardInterface
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte NAK = 0x15;
        private const byte SEPARATOR = 0xB3;

        public static string CheckInGuest(int pResID)
        {
            if (pResID <= 0)
                return "";

            if (!SuhVingCardInterface.KeyCardActive())
                return "";

            SdhReservation res = DBServer.LoadReservation1(pResID);

            if (res == null || res.ReservationID <= 0)
                return "";

            if (!SdlCache.Interfaces.AllowDuplicateKeyCards && res.KeyCardCreated)
                return "Re-cut of key cards not permitted.";

            // CN encodes a new card, CC a copy of a booking's card. "E" ejects the card. The three
            // extra rooms and the granted and denied authorisations stay empty. Start and expiry
            // are hhmmDDMMYY.
            string command = res.KeyCardCreated ? "CC" : "CN";
            string[] fields =
            {
                command, SdlCache.Interfaces.KeyCardDeviceID.ToString(), "E", SdlCache.GetProductName(res.ProductID), "", "", "", "", "",
                SdlCache.ActiveVenueTimeArrive.Replace(":", "") + res.DateArrival.ToString("ddMMyy"),
                SdlCache.ActiveVenueTimeDepart.Replace(":", "") + res.DateDeparture.ToString("ddMMyy")
            };

            List<byte> frame = new List<byte> { STX };
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                    frame.Add(SEPARATOR);
                frame.AddRange(Encoding.ASCII.GetBytes(fields[i]));
            }
            frame.Add(ETX);
            // The LRC is the XOR of every byte after STX up to and including ETX.
            frame.Add(HotelTronix.GetBCC(frame.ToArray()));

            List<byte> answer = new List<byte>();
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(SdlCache.Interfaces.KeyCardHostName, SdlCache.Interfaces.KeyCardPortNumber);
                socket.Send(frame.ToArray());
                SdlDB.WriteLog("RequestData: " + string.Join("|", fields), LogType.Comm);

                // Up to 15 s for ACK and the answer frame through its LRC; a NAK ends the wait.
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 15000 && (answer.Count == 0 || answer[0] != NAK) && (answer.IndexOf(ETX) < 0 || answer.IndexOf(ETX) == answer.Count - 1))
                {
                    if (socket.Available > 0)
                    {
                        byte[] buffer = new byte[socket.Available];
                        socket.Receive(buffer);
                        answer.AddRange(buffer);
                    }
                    else
                        Thread.Sleep(10);
                }
            }
            SdlDB.WriteLog("ResponseData: " + Encoding.ASCII.GetString(answer.ToArray()), LogType.Comm);

            int start = answer.IndexOf(STX);
            int end = answer.IndexOf(ETX);
            if (start < 0 || end < start)
                return "";

            int separator = answer.IndexOf(SEPARATOR, start);
            if (separator >= 0 && separator < end)
                end = separator;
            string code = Encoding.ASCII.GetString(answer.ToArray(), start + 1, end - start - 1);
            if (code == command)
            {
                DBServer.SetDataSet1("UPDATE SdReservations SET KeyCardCreated = @p0 WHERE ReservationID = @p1", SdlDB.SQLBoolean(true), res.ReservationID);
                return "Successfully Completed!";
            }

            switch (code)
            {
                case "NC":
                    return "No communication with the encoder";
                case "OV":
                    return "Encoder busy";
                case "TD":
                    return "Unknown room";
                case "ED":
                    return "Encoder timeout";
                case "ES":
                    return "Syntax error";
            }
            return "Unknown error";
        }
    }
}
