/*
 * Asks an NTP server for the current time over UDP and sets the computer's clock to it, converted
 * to local time. It builds a client request carrying a random 8-byte stamp and accepts a reply
 * only if it echoes that stamp. It then turns the whole seconds of the server's transmit timestamp
 * into a date counted from 1900. Any exception prints the failure message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ZenvaVex
{
    internal static class setNtpC
    {
        private static TimeSpan[] m_datLap = new TimeSpan[3];
        private static double m_dblMiliSecond;

        [STAThread]
        public static void Main()
        {
            // The command-line arguments come back as one string, so the server name is whatever
            // follows the program name; if it is empty, a default server is used.
            string strNTPServer = Interaction.Command();
            byte[] reqBuff = new byte[48], recvBuff = new byte[51];
            Socket skt = null;
            try
            {
                if (strNTPServer.Length == 0)
                {
                    strNTPServer = "ntp.nict.jp";
                }
                IPAddress ipAddress = Dns.Resolve(strNTPServer).AddressList[0];
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, 123);
                skt = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                skt.Connect(ipEndPoint);
                if (!skt.Connected)
                {
                    Console.Write("NTP サーバーへの接続に失敗しました。");
                    return;
                }
                // 0x0B puts mode 3 (client) in the low three bits.
                reqBuff[0] = 0xB;
                byte[] reqStamp = new byte[8];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(reqStamp);
                }
                // The random bytes fill the transmit timestamp field at offset 40. A server copies
                // this field into the originate field at offset 24, which is checked below.
                Buffer.BlockCopy(reqStamp, 0, reqBuff, 40, reqStamp.Length);
                skt.Send(reqBuff);
                // A lost request or reply ends in a SocketException after 5 seconds, not a hang.
                skt.ReceiveTimeout = 5000;
                int recvLen = skt.Receive(recvBuff);
                // Mode 4 marks a server reply, and 48 bytes is the full NTP header.
                bool validReply = recvLen >= 48 && (recvBuff[0] & 0x7) == 4;
                for (int i = 0; validReply && i < reqStamp.Length; i++)
                {
                    if (recvBuff[24 + i] != reqStamp[i])
                    {
                        validReply = false;
                    }
                }
                if (!validReply)
                {
                    skt.Close();
                    Console.Write("NTP サーバーへの接続に失敗しました。");
                    return;
                }
                decimal[] lon = new decimal[5];
                // These are the big-endian whole seconds since 1900 from the transmit timestamp.
                // The fraction in bytes 44–47 is not read.
                lon[1] = (decimal)(recvBuff[40] * Math.Pow(256, 3) + recvBuff[41] * Math.Pow(256, 2) + recvBuff[42] * 256 + recvBuff[43]);
                // For example, 3,900,000,000 seconds gives 45138 days, leaving 76,800 seconds,
                // which is 21 hours, 20 minutes and 0 seconds.
                lon[2] = Convert.ToInt64(lon[1]) / 86400L;
                lon[4] = lon[1] % 86400m;
                lon[3] = Convert.ToInt64(lon[4]) / 3600L;
                lon[4] = lon[4] % 3600m;
                lon[1] = Convert.ToInt64(lon[4]) / 60L;
                lon[4] = lon[4] % 60m;
                DateTime datRecvUtc = DateAndTime.DateAdd(DateInterval.Day, Convert.ToDouble(lon[2]), Conversions.ToDate("1900/01/01"));
                datRecvUtc = DateAndTime.DateAdd(DateInterval.Hour, Convert.ToDouble(lon[3]), datRecvUtc);
                datRecvUtc = DateAndTime.DateAdd(DateInterval.Minute, Convert.ToDouble(lon[1]), datRecvUtc);
                datRecvUtc = DateAndTime.DateAdd(DateInterval.Second, Convert.ToDouble(lon[4]), datRecvUtc);
                DateTime datRecvLocal = datRecvUtc.ToLocalTime();
                // Only the time of day is written, so the system date is not changed.
                DateAndTime.TimeString = Strings.Format(datRecvLocal, "HH:mm:ss");

                skt.Close();
                Console.Write("時刻の設定に成功しました。");
            }
            catch (Exception)
            {
                // The socket is null if the name lookup failed.
                skt?.Close();
                Console.Write("NTP サーバーへの接続に失敗しました。");
            }
        }
    }
}
