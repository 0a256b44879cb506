/*
 * Cuts a key card with an encoder over TCP in two exchanges on one socket. CheckInGuest first
 * sends a CES request for the terminal address and needs a RES reply whose character before ETX is
 * "0". It then sends the long fixed-width DIC issue request built by sendIssueRequest, tells the
 * console user to place a card, and reads a PIC reply whose status character decides the result.
 * Each reply that arrives is acknowledged with ACK before it is checked. Any reply that does not
 * match goes to checkForFailureNotice to look for an RER code.
 */
using Microsoft.Win32;
using SdlBase;
using static SdlBase.SdlDB;
using SdlBase.LordaliaWCF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace CutKeycard
{
    public class Miwa
    {
        #region Public Methods

        public static string CheckInGuest(int pResID)
        {
            if (pResID <= 0)
                return "";

            if (!SuhVingCardInterface.KeyCardActive())
                return "";

            SdhReservation res = DBServer.LoadReservation1(pResID);

            if (res == null || res.ReservationID <= 0)
                return "";

            // Cards already cut are refused unless duplicates are allowed. The issue request
            // itself is the same for a first cut and a re-cut.
            if (!SdlCache.Interfaces.AllowDuplicateKeyCards && res.KeyCardCreated)
                return "Re-cut of key cards not permitted.";

            // Never empty: the lookup falls back to KeyCardDeviceID and then to "00".
            string cardID = getMiwaCardID();

            using (Socket pMiwaInterface = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                pMiwaInterface.Connect(SdlCache.Interfaces.KeyCardHostName, SdlCache.Interfaces.KeyCardPortNumber);

                // convertDataToBytes turns this into 02, "CES", the address, 03 and the check
                // byte.
                sendSocketData(pMiwaInterface, "STX" + "CES" + cardID + "ETX");

                string resData = string.Empty;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Each poll appends the latest read, so a reply split across reads is kept whole.
                while (!resData.Contains("ETX"))
                {
                    resData += getSocketData(pMiwaInterface, 7);
                    if (sw.ElapsedMilliseconds >= 15000)
                        break;
                }
                sw.Stop();
                // Reset clears the elapsed time, so the second wait, started with Start below,
                // also gets a full 15 seconds.
                sw.Reset();

                // Any received text is acknowledged, a failure reply included, before it is
                // examined.
                if (!string.IsNullOrEmpty(resData))
                    sendSocketData(pMiwaInterface, "ACK");

                int idx = resData.IndexOf("ETX");
                // Success needs "RES" and a "0" just before ETX; idx must be positive so that idx
                // - 1 is a valid index. An empty reply also lands here and gives the no-response
                // message.
                if (!resData.Contains("RES") || idx <= 0 || resData.Substring(idx - 1, 1) != "0")
                    return checkForFailureNotice(resData);

                sendIssueRequest(pMiwaInterface, res, cardID);

                // The second wait starts right after this prompt, so the card must be placed
                // within 15 seconds.
                Console.WriteLine("Place keycard on keycard device to cut keycard.");

                resData = string.Empty;
                sw.Start();
                while (!resData.Contains("ETX"))
                {
                    resData += getSocketData(pMiwaInterface, 8);
                    if (sw.ElapsedMilliseconds >= 15000)
                        break;
                }
                sw.Stop();
                if (!string.IsNullOrEmpty(resData))
                    sendSocketData(pMiwaInterface, "ACK");

                if (!resData.Contains("PIC"))
                    return checkForFailureNotice(resData);

                // The status is the ninth character of the decoded reply, where a leading STX
                // counts as three characters.
                switch (resData.Substring(8, 1))
                {
                    case "0":
                        // The flag is recorded only when duplicates are disallowed, which is the
                        // only case where the guard above reads it.
                        if (!SdlCache.Interfaces.AllowDuplicateKeyCards)
                        {
                            string sql = "UPDATE SdReservations SET KeyCardCreated=" + SdlDB.SQLBoolean(true) + " WHERE ReservationID = " + res.ReservationID.ToString();
                            DBServer.SetDataSet1(sql);
                        }
                        return "Successfully Completed!";
                    case "1":
                        return "Failed to write!";
                    case "2":
                        return "Card is stuck!";
                    case "3":
                        return "Time out!";
                    default:
                        return "Other failures!";
                }
            }
        }

        private static string getMiwaCardID()
        {
            string cardID = string.Empty;
            // Same lookup as getCardID in the other TCP encoder class, reading the registry value
            // MiwaCardID. The key is created when missing and closed after reading.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lordalia\LO" + SdlCache.ActiveVenueID.ToString(), true);

            if (key == null)
                key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\LO" + SdlCache.ActiveVenueID.ToString());

            if (key != null)
            {
                object card_id = key.GetValue("MiwaCardID");
                if (card_id != null)
                    cardID = card_id.ToString();
                key.Close();
            }

            if (string.IsNullOrEmpty(cardID) && SdlCache.Interfaces.KeyCardDeviceID > 0)
                cardID = SdlCache.Interfaces.KeyCardDeviceID.ToString("00");

            if (string.IsNullOrEmpty(cardID))
                cardID = "00";

            return cardID;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// An empty reply, or one without "RER", is treated as no response. Otherwise the ninth
        /// character, counted the same way as for PIC, picks the failure text, and codes outside 1
        /// to 7 give "Unknown failure !".
        /// </summary>
        private static string checkForFailureNotice(string pData)
        {
            if (string.IsNullOrEmpty(pData) || !pData.Contains("RER"))
                return "No response received by PC!" + "\n\n" + "Please try again";

            switch (pData.Substring(8, 1))
            {
                case "1":
                    return "In use initiated by terminal !";
                case "2":
                    return "In use initiated by PC !";
                case "3":
                    return "In use initiated by PMS !";
                case "4":
                    return "Failure in terminal !";
                case "5":
                    return "No response from terminal !";
                case "6":
                    return "Failure in text (failure in text ID or terminal ID) !";
                case "7":
                    return "Failure in text integrity !";
                default:
                    return "Unknown failure !";
            }
        }

        private static void sendIssueRequest(Socket pSocket, SdhReservation res, string pTerminalID)
        {
            // convertDataToBytes turns the leading "STX" and trailing "ETX" text markers into 02
            // and 03.
            string issueRequest = "STXDIC";
            issueRequest += pTerminalID;
            issueRequest += "1"; // One guest
            issueRequest += "GA";

            // Dates are yyMMdd here, not yyyyMMdd, and times drop their colons, so "14:00" becomes
            // "1400".
            issueRequest += res.DateArrival.ToString("yyMMdd");
            // An empty start or end time takes the venue's arrival or departure time, so the
            // fields keep their width.
            issueRequest += (!string.IsNullOrEmpty(res.StartTime) ? res.StartTime : SdlCache.ActiveVenueTimeArrive).Replace(":", string.Empty);
            issueRequest += res.DateDeparture.ToString("yyMMdd");
            issueRequest += (!string.IsNullOrEmpty(res.EndTime) ? res.EndTime : SdlCache.ActiveVenueTimeDepart).Replace(":", string.Empty);

            string productname = SdlCache.GetProductName(res.ProductID);
            // Product names shorter than eight characters are left-padded with zeros, so "101"
            // becomes "00000101". Longer names are sent whole, which lengthens the request.
            while (productname.Length < 8)
                productname = "0" + productname;
            issueRequest += productname;
            string str = string.Empty;
            // Fixed filler follows: 40 zeros, 32 zeros, 40 'N', "01" and 37 zeros.
            while (str.Length < 40)
                str = str + "0";
            issueRequest += str;

            str = string.Empty;
            while (str.Length < 32)
                str = str + "0";
            issueRequest += str;

            str = string.Empty;
            while (str.Length < 40)
                str = str + "N";
            issueRequest += str;

            issueRequest += "01";

            str = string.Empty;
            while (str.Length < 37)
                str = str + "0";
            issueRequest += str;

            // The active user ID is left-padded to six digits, so 42 becomes "000042", before the
            // closing "0000" and ETX.
            string username = SdlCache.ActiveUserID.ToString();
            while (username.Length < 6)
                username = "0" + username;
            issueRequest += username;

            issueRequest += "0000";
            issueRequest += "ETX";

            sendSocketData(pSocket, issueRequest);
        }

        private static void sendSocketData(Socket pSocket, string pData)
        {
            string str = string.Empty;
            // A failed send is logged and not rethrown, so CheckInGuest still waits for a reply
            // and, if none comes, reports no response.
            try
            {
                byte[] data = convertDataToBytes(pData);
                pSocket.Send(data);
                // The log gets each byte's decimal value run together after the text.
                for (int i = 0; i < data.Length; i++)
                    str = str + data[i].ToString();
            }
            catch (System.Exception e)
            {
                SdlDB.WriteLog(e, LogType.Comm);
            }
            SdlDB.WriteLog("RequestData: " + pData + " - " + str, LogType.Comm);
        }

        private static byte GetBCC(byte[] inputStream)
        {
            if (inputStream == null || inputStream.Length == 0)
                return 0;

            byte BCC = 0;

            // Index 0, the STX or 00 byte, is left out of the XOR.
            for (int index = 1; index < inputStream.Length; ++index)
                BCC ^= inputStream[index];

            return BCC;
        }

        private static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static string getSocketData(Socket pSocket, int pLength)
        {
            string returnData = string.Empty;
            try
            {
                // Receive runs only when bytes are already buffered, so the polling loops never
                // block; "" means nothing has arrived yet.
                if (pSocket.Available > 0)
                {
                    byte[] buffer = new byte[1024];
                    // Only the bytes received are decoded.
                    Array.Resize(ref buffer, pSocket.Receive(buffer));
                    returnData = GetString(buffer);
                    SdlDB.WriteLog("ResponseData: " + returnData, LogType.Comm);
                }
            }
            catch (System.Exception e)
            {
                SdlDB.WriteLog(e, LogType.Comm);
            }

            return returnData;
        }

        private static string GetString(byte[] bytes)
        {
            string str = string.Empty;
            for (int index = 0; index < bytes.Length; index++)
            {
                if (bytes[index] == 0x02)
                    str = str + "STX";
                else if (bytes[index] == 0x03)
                    str = str + "ETX";
                else if (bytes[index] == 0x06)
                    str = str + "ACK";
                else if (bytes[index] == 0x15)
                    str = str + "NAK";
                else
                    str = str + Encoding.ASCII.GetString(new byte[] { bytes[index] });
            }
            return str;
        }

        private static byte createByte(int pUpperBits, int pLowerBits, string pLowerBits2 = "")
        {
            byte lowerByte = 0;
            // createByte(0, 2) gives 0x02 and createByte(0, 0x03) gives 0x03. A non-zero
            // pUpperBits fills the high four bits.
            if (pLowerBits > 0)
                lowerByte = (byte)pLowerBits;
            else
            {
                byte[] lowerBytes = GetBytes(pLowerBits2);
                if (lowerBytes != null && lowerBytes.Length > 0)
                    lowerByte = lowerBytes[0];
            }

            byte byteAll = lowerByte;

            byteAll |= (byte)(pUpperBits << 4);

            return byteAll;
        }

        private static byte[] convertDataToBytes(string pData)
        {
            if (string.IsNullOrEmpty(pData))
                return new byte[0];

            List<byte> outputStream;
            List<byte> postAmbule = new List<byte>();

            outputStream = new List<byte>();

            // Only a plain "ACK" is sent as 00 06 followed by its check byte 06. The markers are
            // matched only where they stand, so a room name holding these letters is sent as it is.
            if (pData == "ACK")
            {
                pData = pData.Replace("ACK", string.Empty);
                outputStream.Add(0x00);
                outputStream.Add(0x06);
            }

            if (pData.Contains("STX"))
            {
                // Only the first "STX" is removed, so "STXDIC..." becomes 02 followed by "DIC...".
                pData = pData.Remove(pData.IndexOf("STX"), 3);
                outputStream.Add(createByte(0, 2));
            }
            if (pData.Contains("ETX"))
            {
                // Everything from the last ETX onward is dropped, and 0x03 is appended after the
                // payload instead.
                pData = pData.Substring(0, pData.LastIndexOf("ETX"));
                postAmbule.Add(createByte(0, 0x03));
            }
            // Non-ASCII characters become '?' on the wire.
            outputStream.AddRange(Encoding.ASCII.GetBytes(pData));
            outputStream.AddRange(postAmbule);
            outputStream.Add(GetBCC(outputStream.ToArray()));

            return outputStream.ToArray();
        }

        #endregion
    }
}
