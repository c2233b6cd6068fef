/*
 * Tests an NTP client end to end by playing its server on loopback UDP port 123. Run starts the
 * built program under mono with a trace on the time-of-day setter, receives its single request,
 * passes it to a reply builder and returns the request together with the program's output. Reply
 * builds packets with a chosen length, mode and optional echo of the request's transmit timestamp.
 * A correct reply must lead to a traced clock change, while a bad or missing reply must produce
 * the failure message and no change.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZenvaVex.Tests
{
    // Runs the built setNtpC.exe under mono against localhost while the test answers on UDP 123.
    public class SetNtpCTests
    {
        private const string Failure = "NTP サーバーへの接続に失敗しました。";
        /// <summary>
        /// mono prints this trace line when the time-of-day setter is entered, so its presence
        /// shows the program tried to set the clock.
        /// </summary>
        private const string TraceEnter = "ENTER: Microsoft.VisualBasic.DateAndTime:set_TimeString";

        private static readonly string Exe = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48", "setNtpC.exe"));

        // Starts the program, hands its request to makeReply and sends the result back, if any;
        // returns the request and everything the program printed.
        private static (byte[] Request, string Output) Run(Func<byte[], byte[]> makeReply)
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 123));
            // Receive throws after 30 seconds, so a program that never sends fails the test
            // instead of hanging it.
            server.Client.ReceiveTimeout = 30000;
            var start = new ProcessStartInfo("mono")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add("--trace=M:Microsoft.VisualBasic.DateAndTime:set_TimeString");
            start.ArgumentList.Add(Exe);
            start.ArgumentList.Add("localhost");
            // Fixing the zone to Tokyo (UTC+9) makes the expected local time of day deterministic.
            start.Environment["TZ"] = "Asia/Tokyo";
            start.Environment["LANG"] = "C.UTF-8";
            using var program = Process.Start(start)!;
            // Reading output asynchronously before waiting keeps the child from blocking on a full
            // pipe.
            var output = program.StandardOutput.ReadToEndAsync();
            try
            {
                var client = new IPEndPoint(IPAddress.Any, 0);
                // Receive fills client with the sender's endpoint, so the reply reaches the
                // program's own port.
                byte[] request = server.Receive(ref client);
                byte[] reply = makeReply(request);
                // A null reply plays a silent server, leaving the program to time out by itself.
                if (reply != null)
                {
                    server.Send(reply, client);
                }
                Assert.True(program.WaitForExit(30000), "setNtpC did not exit");
                Assert.True(output.Wait(30000), "setNtpC's output did not end");
                return (request, output.Result);
            }
            finally
            {
                if (!program.HasExited)
                {
                    // Ends the process tree when an assertion failed before the program exited.
                    program.Kill(true);
                }
            }
        }

        private static byte[] Reply(byte[] request, int length, int mode, bool echo)
        {
            byte[] reply = new byte[length];
            // Byte 0 holds only the mode, so leap indicator and version are zero.
            reply[0] = (byte)mode;
            if (echo)
            {
                // Copies the request's transmit timestamp (bytes 40–47) into the originate field
                // (bytes 24–31).
                Array.Copy(request, 40, reply, 24, 8);
            }
            // Writes only the seconds half, which fits even in a 47-byte packet.
            BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(40), 3900000000);
            return reply;
        }

        [Fact]
        public void ValidReplySetsLocalTimeOfDay()
        {
            var (request, output) = Run(req => Reply(req, 48, 4, true));

            Assert.Equal(48, request.Length);
            // The low three bits hold the mode; 3 is client.
            Assert.Equal(3, request[0] & 0x7);
            // 3,900,000,000 seconds since 1900 is 21:20:00 UTC, 06:20:00 in Tokyo.
            Assert.Contains(output.Split('\n'), line => line.Contains(TraceEnter) && line.Contains(":06:20:00]"));
        }

        [Theory]
        [InlineData(48, 4, false)]
        [InlineData(48, 5, true)]
        [InlineData(47, 4, true)]
        public void InvalidReplyIsRejected(int length, int mode, bool echo)
        {
            var (_, output) = Run(req => Reply(req, length, mode, echo));

            Assert.DoesNotContain(TraceEnter, output);
            Assert.Contains(Failure, output);
        }

        [Fact]
        public void SilentServerIsReportedAsFailure()
        {
            var (_, output) = Run(req => null);

            Assert.DoesNotContain(TraceEnter, output);
            Assert.Contains(Failure, output);
        }
    }
}
