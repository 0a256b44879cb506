// Stand-in for the lock systems that CutKeycard talks to over TCP and that can't be had here: the
// Miwa and HotelTronix/VingCard encoder terminals and the Salto lock server. It encodes no card: it
// parses each request, checks its BCC or LRC, prints the card it would encode and answers done or
// the matching failure code, in two TCP segments.
//   mono Encoders.exe miwa|vingcard|salto PORT     (listens on 127.0.0.1; vingcard serves HotelTronix too)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Encoders
{
    static class Program
    {
        const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !new[] { "miwa", "vingcard", "salto" }.Contains(args[0]) || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: mono Encoders.exe miwa|vingcard|salto PORT");
                return 1;
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine(args[0] + " stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Stream stream = client.GetStream();
                        bool checkOk;
                        byte[] payload;
                        while ((payload = ReadFrame(stream, out checkOk)) != null)
                        {
                            string text = new string(payload.Select(b => (char)b).ToArray());
                            byte[] answer = args[0] == "miwa" ? Miwa(text, checkOk) : args[0] == "vingcard" ? VingCard(text, checkOk) : Salto(text, checkOk);
                            // Like a terminal behind a serial-to-network bridge, the answer goes out in
                            // two TCP segments.
                            stream.Write(answer, 0, answer.Length / 2);
                            Thread.Sleep(100);
                            stream.Write(answer, answer.Length / 2, answer.Length - answer.Length / 2);
                        }
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("Connection lost: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The payload of the next frame (STX, payload, ETX, check byte), or null once the client
        /// has closed. Bytes before STX, such as Miwa's ACK frames 00 06 06, are skipped.
        /// checkOk tells whether the check byte is the XOR of the payload and ETX.
        /// </summary>
        static byte[] ReadFrame(Stream stream, out bool checkOk)
        {
            checkOk = false;
            int b;
            while ((b = stream.ReadByte()) != STX)
                if (b < 0)
                    return null;
            List<byte> payload = new List<byte>();
            while ((b = stream.ReadByte()) != ETX)
            {
                if (b < 0)
                    return null;
                payload.Add((byte)b);
            }
            int check = stream.ReadByte();
            checkOk = check == payload.Aggregate(ETX, (x, p) => (byte)(x ^ p));
            return payload.ToArray();
        }

        static byte[] Frame(string pPayload)
        {
            List<byte> frame = new List<byte> { STX };
            frame.AddRange(Encoding.ASCII.GetBytes(pPayload));
            frame.Add(ETX);
            frame.Add(frame.Skip(1).Aggregate((byte)0, (x, p) => (byte)(x ^ p)));
            return frame.ToArray();
        }

        static bool TryTime(string pText, string pFormat, out DateTime pTime)
        {
            return DateTime.TryParseExact(pText, pFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out pTime);
        }

        static void PrintCard(string pSystem, string pRoom, string pName, DateTime pFrom, DateTime pTo)
        {
            Console.WriteLine(pSystem + " card: room " + pRoom + (pName == null ? "" : ", guest " + pName) + ", valid " + pFrom.ToString("yyyy-MM-dd HH:mm") + " to " + pTo.ToString("yyyy-MM-dd HH:mm"));
        }

        /// <summary>
        /// CES + ID: RES + ID + "0". DIC + ID + fixed-width card data: PIC + ID + "0", or "1" when
        /// the validity doesn't parse or departure is not after arrival. Bad BCC: RER + ID + "7";
        /// any other text: RER + ID + "6".
        /// </summary>
        static byte[] Miwa(string pText, bool pCheckOk)
        {
            string code = pText.Length >= 3 ? pText.Substring(0, 3) : pText;
            string id = pText.Length >= 5 ? pText.Substring(3, 2) : "";
            if (!pCheckOk)
                return Frame("RER" + id + "7");
            if (code == "CES")
                return Frame("RES" + id + "0");
            if (code != "DIC")
                return Frame("RER" + id + "6");

            // DIC, ID (2), guests (1), "GA", arrival yyMMddHHmm, departure yyMMddHHmm, room (8).
            DateTime arrival, departure;
            if (pText.Length < 36 || !TryTime(pText.Substring(8, 10), "yyMMddHHmm", out arrival) || !TryTime(pText.Substring(18, 10), "yyMMddHHmm", out departure) || departure <= arrival)
                return Frame("PIC" + id + "1");
            PrintCard("Miwa", pText.Substring(28, 8).TrimStart('0'), null, arrival, departure);
            return Frame("PIC" + id + "0");
        }

        /// <summary>
        /// Address + "03" + I or G, then |R room, |N name, |D arrival, |O departure (yyyyMMddHHmm).
        /// Answers address + "03" + status: 0 done, 3 command not I/G, 6 empty room, 10 times that
        /// don't parse or departure not after arrival, 12 bad BCC.
        /// </summary>
        static byte[] VingCard(string pText, bool pCheckOk)
        {
            string address = pText.Length >= 2 ? pText.Substring(0, 2) : "";
            string[] fields = pText.Length > 4 ? pText.Substring(4).Split('|') : new[] { "" };
            Dictionary<char, string> values = fields.Skip(1).Where(f => f.Length > 0).GroupBy(f => f[0]).ToDictionary(g => g.Key, g => g.First().Substring(1));
            string room, name, from, to;
            values.TryGetValue('R', out room);
            values.TryGetValue('N', out name);
            values.TryGetValue('D', out from);
            values.TryGetValue('O', out to);

            DateTime arrival = DateTime.MinValue, departure = DateTime.MinValue;
            string status;
            if (!pCheckOk)
                status = "12";
            else if (fields[0] != "I" && fields[0] != "G")
                status = "3";
            else if (string.IsNullOrEmpty(room))
                status = "6";
            else if (!TryTime(from, "yyyyMMddHHmm", out arrival) || !TryTime(to, "yyyyMMddHHmm", out departure) || departure <= arrival)
                status = "10";
            else
            {
                PrintCard(fields[0] == "I" ? "VingCard/HotelTronix" : "VingCard/HotelTronix copy", room, name, arrival, departure);
                status = "0";
            }
            return Frame(address + "03" + status);
        }

        /// <summary>
        /// Fields separated by 0xB3: command, encoder, eject, room, three extra rooms, granted and
        /// denied authorisations, start and expiry (hhmmDDMMYY). NAK for a bad LRC, else ACK, then
        /// the command echoed, or TD for an empty room and ES for missing fields or bad dates.
        /// </summary>
        static byte[] Salto(string pText, bool pCheckOk)
        {
            if (!pCheckOk)
                return new[] { NAK };
            string[] fields = pText.Split((char)0xB3);
            DateTime start = DateTime.MinValue, expiry = DateTime.MinValue;
            string answer;
            if (fields.Length < 11)
                answer = "ES";
            else if (fields[3].Length == 0)
                answer = "TD";
            else if (!TryTime(fields[9], "HHmmddMMyy", out start) || !TryTime(fields[10], "HHmmddMMyy", out expiry))
                answer = "ES";
            else
            {
                PrintCard("Salto", fields[3], null, start, expiry);
                answer = fields[0];
            }
            return new[] { ACK }.Concat(Frame(answer)).ToArray();
        }
    }
}
