/*
 * Cuts a key card over TCP with an encoder that takes one framed text request and answers with one
 * framed reply. CheckInGuest checks the reservation, gets a terminal address, opens a socket to
 * KeyCardHostName and KeyCardPortNumber, and sends through sendData. sendData builds the
 * '|'-separated fields and has convertDataToBytes wrap them in STX, ETX and an XOR check byte.
 * CheckInGuest then polls getSocketData, which turns control bytes back into the words STX, ETX,
 * ACK and NAK, until ETX arrives, and maps the status field to a message. Status "0" also marks
 * KeyCardCreated on the reservation in the database.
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
    public class HotelTronix
    {
        #region Public Methods

        /// <summary>
        /// Uses the terminal address stored under the registry value HotelTronixCardID.
        /// </summary>
        public static string CheckInGuest(int pResID)
        {
            return CheckInGuest(pResID, getHotelTronixCardID);
        }

        /// <summary>
        /// The exchange for every encoder that speaks this frame (SuhVingCardInterface too).
        /// pGetTerminalID gives the encoder address once the booking may be cut.
        /// </summary>
        internal static string CheckInGuest(int pResID, Func<string> pGetTerminalID)
        {
            // Each guard before the socket opens returns "" without contacting the encoder.
            if (pResID <= 0)
                return "";

            if (!SuhVingCardInterface.KeyCardActive())
                return "";

            SdhReservation res = DBServer.LoadReservation1(pResID);

            if (res == null || res.ReservationID <= 0)
                return "";

            // With duplicates disallowed, a reservation whose card was already cut is refused.
            // With duplicates allowed, sendData asks for a re-issue instead.
            if (!SdlCache.Interfaces.AllowDuplicateKeyCards && res.KeyCardCreated)
                    return "Re-cut of key cards not permitted.";

            // Never empty, because getCardID falls back to KeyCardDeviceID and then to "00".
            string terminalID = pGetTerminalID();
            
            if (string.IsNullOrEmpty(terminalID))
                return "";

            using (Socket pHotelTronixInterface = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // A failed Connect throws out of this method to CutKey's catch. The using block
                // closes the socket on every path.
                pHotelTronixInterface.Connect(SdlCache.Interfaces.KeyCardHostName, SdlCache.Interfaces.KeyCardPortNumber);

                sendData(pHotelTronixInterface, res, terminalID);

                //6 - Maksimalt 15 sekunder på svar fra HotelTronix
                string resData = string.Empty;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // getSocketData does not block, so this loop polls until the reply's ETX arrives or
                // 15000 ms pass, appending each read. On timeout with nothing read resData stays
                // empty and the method returns "".
                while (!resData.Contains("ETX"))
                {
                    resData += getSocketData(pHotelTronixInterface, 1024);
                    if (sw.ElapsedMilliseconds >= 15000)
                        break;
                }
                sw.Stop();
                if (!string.IsNullOrEmpty(resData))
                {
                    // The reply is cut at the first ETX, STX markers are removed, and the first
                    // four characters are dropped before splitting on '|'. That leaves the status
                    // code in data[0], compared as text so "10" and "1" stay distinct.
                    resData = resData.Substring(0, resData.IndexOf("ETX"));
                    resData = resData.Replace("STX", "").Replace("ETX", "");
                    resData = resData.Substring(4);
                    string[] data = resData.Split('|');
                    if (data != null && data.Length > 0)
                    {
                        switch (data[0])
                        {
                            case "0":
                                // The flag is written only when it is not already set, so a
                                // re-issue leaves the row unchanged.
                                if(!res.KeyCardCreated)
                                {
                                    string sql = "UPDATE SdReservations SET KeyCardCreated=" + SdlDB.SQLBoolean(true) + " WHERE ReservationID = " + res.ReservationID.ToString();
                                    DBServer.SetDataSet1(sql);
                                }
                                return "Successfully Completed!";
                            case "1":
                                return "Unconfirmed error";
                            case "2":
                                return "Wrong (invalid) destination address";
                            case "3":
                                return "Invalid command code";
                            case "4":
                                return "Room is occupied";
                            case "5":
                                return "Wrong COMM or Encoder is busy";
                            case "6":
                                return "Invalid room number";
                            case "7":
                                return "Key code already exits";
                            case "8":
                                return "Encoder waiting overtime";
                            case "10":
                                return "Invalid time";
                            case "11":
                                return "Client end not connected";
                            case "12":
                                return "Wrong communication from the client end";
                        }

                        // A status with no case here, such as "9", gives this text.
                        return "Unknown error";
                    }
                }
            }

            return "";
        }

        private static string getHotelTronixCardID()
        {
            return getCardID("HotelTronixCardID");
        }

        /// <summary>
        /// Terminal address comes from registry value pValueName under the venue key, created if
        /// missing. Otherwise it is KeyCardDeviceID as two digits (7 gives "07"), and failing that
        /// "00".
        /// </summary>
        internal static string getCardID(string pValueName)
        {
            string cardID = string.Empty;
            // The key is opened writable and created when missing; a new key holds no value, so
            // the fallbacks apply. The key is closed before returning.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Lordalia\LO" + SdlCache.ActiveVenueID.ToString(), true);

            if (key == null)
                key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lordalia\LO" + SdlCache.ActiveVenueID.ToString());

            if (key != null)
            {
                object card_id = key.GetValue(pValueName);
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
        ///   STX, terminal address + command type (03), I/G, R + room type, N + last name, D + arrival, O + departure, ETX
        ///          I                        =issue (laver kort)//G=re-issue (laver kort igen)
        ///          D                        =dato og tid på indflytning 
        ///          O                        =dato og tid på udflytning 
        /// </summary>
        private static void sendData(Socket pSocket, SdhReservation res, string pTerminalID)
        {
            List<string> data = new List<string>();
            data.Add(pTerminalID + "03");
            if (res.KeyCardCreated)
                data.Add("G");
            else
                data.Add("I");
            data.Add("R" + SdlCache.GetProductName(res.ProductID));
            SdlContact con = SdlCache.GetContact(res.ContactID);
            // Without a contact nothing is sent, and CheckInGuest then waits out its 15-second
            // poll.
            if (con == null)
                return;
            string lastname = con.Lastname;
            if (lastname.Length > 30)
                lastname = lastname.Substring(0, 30);
            data.Add("N" + lastname);
            // D and O carry the date as yyyyMMdd followed by ETA or ETD with colons removed, so
            // "14:00" adds "1400".
            data.Add("D" + res.DateArrival.ToString("yyyyMMdd") + res.ETA.Replace(":", string.Empty));
            data.Add("O" + res.DateDeparture.ToString("yyyyMMdd") + res.ETD.Replace(":", string.Empty));

            string sendData = string.Empty;
            for (int i = 0; i < data.Count; i++)
            {
                if (data[i].Length > 0)
                {
                    if (i > 1)
                        sendData = sendData + "|";
                    sendData = sendData + data[i];
                }
            }

            // convertDataToBytes replaces these angle-bracket markers with control bytes. Trim
            // removes outer whitespace from the joined fields.
            sendData = "<STX>" + sendData.Trim() + "<ETX>";
            sendSocketData(pSocket, sendData);
        }

        private static void sendSocketData(Socket pSocket, string pData)
        {
            // str collects each sent byte's decimal value, run together, for the log line: 0x02
            // then 'A' logs as "265".
            string str = string.Empty;
            try
            {
                byte[] data = convertDataToBytes(pData);
                pSocket.Send(data);
                for (int i = 0; i < data.Length; i++)
                    str += data[i].ToString();
            }
            catch (System.Exception e)
            {
                // A request that could not be sent ends the cut, so CutKey logs the failure.
                SdlDB.WriteLog(e, LogType.Comm);
                throw;
            }
            SdlDB.WriteLog("RequestData: " + pData + " - " + str, LogType.Comm);
        }

        /// <summary>
        /// XOR of every byte except the first, so a leading STX or 00 is left out. For example, 02
        /// 41 03 gives 41 XOR 03 = 42 (hex). Null or empty input gives 0.
        /// </summary>
        internal static byte GetBCC(byte[] inputStream)
        {
            if (inputStream == null || inputStream.Length == 0)
                return 0;

            byte BCC = 0;

            for (int index = 1; index < inputStream.Length; ++index)
                BCC ^= inputStream[index];

            return BCC;
        }

        private static byte[] GetBytes(string str)
        {
            // Copies the string's UTF-16 code units as raw bytes, two per character, in the
            // machine's byte order.
            byte[] bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static string getSocketData(Socket pSocket, int pLength)
        {
            string returnData = string.Empty;
            try
            {
                // Available is checked first, so Receive never waits. With nothing buffered, or on
                // an error, "" is returned and the caller polls again.
                if (pSocket.Available > 0)
                {
                    byte[] buffer = new byte[1024];
                    // Reads whatever has arrived, at most 1024 bytes, in a single Receive, and
                    // decodes only the bytes received.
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
                // Control bytes become the words STX, ETX, ACK and NAK, which the parsers search
                // for.
                if (bytes[index] == 0x02)
                    str += "STX";
                else if (bytes[index] == 0x03)
                    str += "ETX";
                else if (bytes[index] == 0x06)
                    str += "ACK";
                else if (bytes[index] == 0x15)
                    str += "NAK";
                else
                    str += Encoding.ASCII.GetString(new byte[] { bytes[index] });
            }
            return str;
        }

        private static byte createByte(int pUpperBits, int pLowerBits, string pLowerBits2 = "")
        {
            // A positive pLowerBits is cast to the low byte. Otherwise the first byte of
            // pLowerBits2's raw form is used, and an empty pLowerBits2 leaves 0. pUpperBits is
            // shifted into the high four bits and ORed in, so createByte(1, 2) is 0x12 and
            // createByte(0, 2) is 0x02.
            byte lowerByte = 0;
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
            // Frame layout: 00 06 for a plain ACK, 02 for STX, the payload as ASCII, 03 for ETX,
            // then the GetBCC byte computed over everything before it.
            if (string.IsNullOrEmpty(pData))
                return new byte[0];

            List<byte> outputStream;
            List<byte> postAmbule = new List<byte>();

            outputStream = new List<byte>();
            
            // A plain "ACK" is sent as 00 06 followed by its check byte 06. A name holding these
            // letters is sent as it is.
            if (pData == "ACK")
            {
                pData = pData.Replace("ACK", string.Empty);
                outputStream.Add(0x00);
                outputStream.Add(0x06);
            }
            
            if (pData.Contains("STX"))
            {
                pData = pData.Replace("<STX>", string.Empty);
                outputStream.Add(createByte(0, 2));
            }
            if (pData.Contains("ETX"))
            {
                // The payload ends at the first "<ETX>", and anything after it is dropped.
                pData = pData.Substring(0, pData.IndexOf("<ETX>"));
                postAmbule.Add(createByte(0, 0x03));
            }
            // Encoding.ASCII turns characters outside ASCII, such as accented letters in a name,
            // into '?'.
            outputStream.AddRange(Encoding.ASCII.GetBytes(pData));
            outputStream.AddRange(postAmbule);
            outputStream.Add(GetBCC(outputStream.ToArray()));

            return outputStream.ToArray();
        }

        #endregion
    }
}
