/*
 * Tests the NTP server in two ways: one test runs the program's entry point on a background thread
 * and exchanges UDP datagrams with it over loopback, and the others call NtpPacket.ParseBytes and
 * GetBytes directly. Request builds client packets byte by byte. Replies are checked both through
 * ParseBytes and at raw byte offsets, so a change to the wire layout fails in both places.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tempora.Tests
{
    public class NtpServerTests
    {
        /// <summary>
        /// The zero point of NTP timestamps, used to turn the raw seconds that Request writes into
        /// the expected DateTime.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // A 48-byte request with the given version and mode, transmitted at 0xE80000nn.5 s since 1900.
        private static byte[] Request(int version, NtpPacketMode mode, byte transmitSeconds)
        {
            var bytes = new byte[48];
            // The leap indicator stays 0, the version goes in bits 3-5 and the mode in the low
            // three bits.
            bytes[0] = (byte)((version << 3) | (int)mode);
            bytes[40] = 0xE8;
            bytes[43] = transmitSeconds;
            bytes[44] = 0x80;
            return bytes;
        }

        [Fact]
        public void ServerAnswersClientRequestsOnItsPortAndSkipsShortDatagrams()
        {
            int port;
            // Binding to port 0 lets the OS pick a free port, and the probe is disposed so the
            // server can bind that port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // EntryPoint is Main, which loops forever, so it runs on a background thread that does
            // not keep the test process alive.
            var main = typeof(NtpPacket).Assembly.EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { port.ToString() } })) { IsBackground = true }.Start();

            using (var client = new UdpClient())
            {
                // With this timeout, a lost reply makes Receive throw SocketException after one
                // second, which the retry loop catches, instead of blocking forever.
                client.Client.ReceiveTimeout = 1000;
                client.Connect(IPAddress.Loopback, port);
                var sender = new IPEndPoint(IPAddress.Any, 0);

                // The server may still be binding its port: ask again until it answers.
                var request = Request(3, NtpPacketMode.Client, 1);
                byte[] reply = null;
                for (var attempt = 0; reply == null && attempt < 20; attempt++)
                {
                    client.Send(request, request.Length);
                    try
                    {
                        reply = client.Receive(ref sender);
                    }
                    catch (SocketException)
                    {
                    }
                }

                Assert.NotNull(reply);
                Assert.Equal(48, reply.Length);
                var packet = NtpPacket.ParseBytes(reply);
                Assert.Equal(NtpPacketMode.Server, packet.Mode);
                Assert.Equal(3, packet.VersionNumber);
                // The reply's originate field (bytes 24-31) must be the request's transmit field
                // (bytes 40-47) copied unchanged.
                Assert.Equal(request.Skip(40), reply.Skip(24).Take(8));
                Assert.InRange(packet.ReceiveTimestamp.Value, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
                Assert.InRange(packet.TransmitTimestamp.Value, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);

                // A short datagram gets no reply; the next request is still answered.
                client.Send(new byte[10], 10);
                var second = Request(3, NtpPacketMode.Client, 2);
                client.Send(second, second.Length);
                // This is a single Receive with no retry, so if the short datagram had stopped the
                // server loop, it throws after one second.
                reply = client.Receive(ref sender);
                Assert.Equal(second.Skip(40), reply.Skip(24).Take(8));
            }
        }

        [Fact]
        public void ReplyFollowsTheServerRules()
        {
            var time = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

            // A symmetric active request gets a server-mode reply, while a broadcast request keeps
            // its mode.
            var symmetric = NtpPacket.GetBytes(time, NtpPacket.ParseBytes(Request(3, NtpPacketMode.SymmetricActive, 1)), time);
            Assert.Equal(NtpPacketMode.Server, NtpPacket.ParseBytes(symmetric).Mode);
            var broadcast = NtpPacket.GetBytes(time, NtpPacket.ParseBytes(Request(3, NtpPacketMode.Broadcast, 1)), time);
            Assert.Equal(NtpPacketMode.Broadcast, NtpPacket.ParseBytes(broadcast).Mode);

            var reply = NtpPacket.GetBytes(time, NtpPacket.ParseBytes(Request(4, NtpPacketMode.Client, 1)), time);
            var packet = NtpPacket.ParseBytes(reply);
            Assert.Equal(4, packet.VersionNumber);
            // Bytes 1-3 are stratum 4, poll exponent 4 (16 s) and precision 0xFB, which as a
            // signed byte is -5, meaning 2^-5 s.
            Assert.Equal(new byte[] { 4, 4, 0xFB }, reply.Skip(1).Take(3));
            // Root delay 0x3E8 = 1000 and root dispersion 0x2710 = 10000, each a big-endian 32-bit
            // word.
            Assert.Equal(new byte[] { 0, 0, 0x03, 0xE8, 0, 0, 0x27, 0x10 }, reply.Skip(4).Take(8));
            Assert.Equal("LOCL", Encoding.ASCII.GetString(reply, 12, 4));
            Assert.Equal(time, packet.TransmitTimestamp);
            // The reference timestamp is set one second before the transmit time passed to
            // GetBytes.
            Assert.Equal(time.AddSeconds(-1), packet.ReferenceTimestamp);
        }

        [Fact]
        public void ParseBytesReadsTheFieldsAndRejectsBadInput()
        {
            var bytes = Request(4, NtpPacketMode.Client, 1);
            // This puts leap indicator 1 in the top two bits.
            bytes[0] |= 1 << 6;
            bytes[1] = 2;
            bytes[2] = 4;
            bytes[6] = 0x03;
            bytes[7] = 0xE8;
            bytes[10] = 0x27;
            bytes[11] = 0x10;

            var packet = NtpPacket.ParseBytes(bytes);
            Assert.Equal(NtpPacketLeapIndicator.LastMinuteHas61Seconds, packet.LeapIndicator);
            Assert.Equal(4, packet.VersionNumber);
            Assert.Equal(NtpPacketMode.Client, packet.Mode);
            Assert.Equal(NtpPacketStratum.SecondaryReference1, packet.Stratum);
            // The poll byte is an exponent: 2^4 = 16 s.
            Assert.Equal(TimeSpan.FromSeconds(16), packet.PollInterval);
            // RootDelay is the raw 32-bit value, not a value in seconds.
            Assert.Equal(1000, packet.RootDelay);
            Assert.Equal(10000, packet.RootDispersion);
            Assert.Equal(Epoch.AddSeconds(0xE8000001).AddMilliseconds(500), packet.TransmitTimestamp);
            // An all-zero reference field parses as null.
            Assert.Null(packet.ReferenceTimestamp);

            Assert.Throws<ArgumentNullException>(() => NtpPacket.ParseBytes(null));
            // A 47-byte input throws, so 48 bytes is the shortest accepted input; Main catches
            // this exception to skip short datagrams.
            Assert.Throws<ArgumentException>(() => NtpPacket.ParseBytes(new byte[47]));
        }
    }
}
