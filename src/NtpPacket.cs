/*
 * Reads and builds 48-byte NTP packets in network byte order. ParseBytes decodes a request's
 * header fields and four timestamps into a read-only NtpPacket and keeps the raw array in Bytes.
 * GetBytes then takes that parsed packet, the request's arrival time and the reply time, and lays
 * out a server reply. The two private GetTimestamp overloads convert between DateTime and the
 * 64-bit NTP timestamp counted from 1900-01-01 UTC. In both directions an all-zero timestamp
 * stands for null.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Tempora
{
    /// <summary>
    /// Two-bit field taken from the top bits of the first packet byte.
    /// </summary>
    enum NtpPacketLeapIndicator
    {
        None                    = 0,
        LastMinuteHas61Seconds  = 1,
        LastMinuteHas59Seconds  = 2,
        ClockNotSynchronized    = 3
    }

    /// <summary>
    /// Three-bit field taken from the low bits of the first packet byte.
    /// </summary>
    enum NtpPacketMode
    {
        Unspecified             = 0,
        SymmetricActive         = 1,
        SymmetricPassive        = 2,
        Client                  = 3,
        Server                  = 4,
        Broadcast               = 5,
        ReservedForNtpControlMessages = 6,
        ReservedForPrivateUse   = 7
    }

    /// <summary>
    /// Read straight from the second packet byte, so a byte above 15 casts to an unnamed value.
    /// </summary>
    enum NtpPacketStratum
    {
        Unknown                 = 0,
        PrimaryReference        = 1,
        SecondaryReference1     = 2,
        SecondaryReference2     = 3,
        SecondaryReference3     = 4,
        SecondaryReference4     = 5,
        SecondaryReference5     = 6,
        SecondaryReference6     = 7,
        SecondaryReference7     = 8,
        SecondaryReference8     = 9,
        SecondaryReference9     = 10,
        SecondaryReference10    = 11,
        SecondaryReference11    = 12,
        SecondaryReference12    = 13,
        SecondaryReference13    = 14,
        SecondaryReference14    = 15
    }

    class NtpPacket
    {
        /// <summary>
        /// Holds the very array given to ParseBytes, so later changes to that array show through
        /// here and in the origin-timestamp copy made by GetBytes.
        /// </summary>
        public byte[] Bytes
        {
            get;
            private set;
        }

        private NtpPacket(byte[] bytes)
        {
            Bytes = bytes;
        }

        /// <summary>
        /// Builds a 48-byte reply: four header bytes, root delay, root dispersion and reference id,
        /// then four 8-byte timestamps. The origin field copies bytes 40–47 of the request (its
        /// transmit timestamp) unchanged, so the client can match the reply without rounding
        /// through DateTime. originPacket must come from ParseBytes so that those bytes exist.
        /// </summary>
        public static byte[] GetBytes(DateTime time, NtpPacket originPacket, DateTime arrivalTime)
        {
            var bytes = new List<byte>();

            // LI = 0, VN = version of the origin packet, Mode = Server
            byte li = (byte)NtpPacketLeapIndicator.None;
            int vn = originPacket.VersionNumber;
            // Client and SymmetricActive requests get Server replies, and any other mode is echoed
            // back. For example, request header 0x23 (version 4, Client) gives (0<<6)|(4<<3)|4 =
            // 0x24.
            int mode = originPacket.Mode == NtpPacketMode.Client
                ? (int)NtpPacketMode.Server
                : originPacket.Mode == NtpPacketMode.SymmetricActive
                    ? (int)NtpPacketMode.Server
                    : (int)originPacket.Mode;
            bytes.Add((byte)((li << 6) | (vn << 3) | mode));

            // Stratum = 4, PollInterval = 4, Precision = 2^-5s
            bytes.Add((byte)NtpPacketStratum.SecondaryReference3);
            bytes.Add(4);
            // Precision is a signed power-of-two exponent, so -5 goes out as its two's-complement
            // byte 0xFB.
            bytes.Add(unchecked((byte)(sbyte)-5));

            // Root Delay = 1000/65536s, Root Dispersion = 10000/65536s
            var rootDelay = BitConverter.GetBytes(1000);
            // Reversing BitConverter's output on a little-endian host puts the most significant
            // byte first, as NTP requires; 1000 goes out as 00 00 03 E8.
            bytes.AddRange(new byte[] { rootDelay[3], rootDelay[2], rootDelay[1], rootDelay[0] });
            var rootDispersion = BitConverter.GetBytes(10000);
            bytes.AddRange(new byte[] { rootDispersion[3], rootDispersion[2], rootDispersion[1], rootDispersion[0] });
            
            // Reference Clock Identifer = Local Clock
            bytes.AddRange(Encoding.ASCII.GetBytes("LOCL"));

            // Reference Timestamp
            bytes.AddRange(GetTimestamp(time.AddSeconds(-1)));

            // Origin Timestamp
            bytes.AddRange(new byte[] {
                originPacket.Bytes[40], originPacket.Bytes[41], originPacket.Bytes[42], originPacket.Bytes[43],
                originPacket.Bytes[44], originPacket.Bytes[45], originPacket.Bytes[46], originPacket.Bytes[47] });

            // Receive Timestamp
            bytes.AddRange(GetTimestamp(arrivalTime));

            // Transmit Timestamp
            bytes.AddRange(GetTimestamp(time));

            return bytes.ToArray();
        }

        /// <summary>
        /// Checks null and length before touching any field, then decodes each field from its fixed
        /// offset. Bytes past 48 stay in Bytes but are not read.
        /// </summary>
        public static NtpPacket ParseBytes(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            if (bytes.Length < 48)
                throw new ArgumentException("An NTP packet must be at least 48 bytes long.", "bytes");

            var packet = new NtpPacket(bytes);

            packet.LeapIndicator    = (NtpPacketLeapIndicator)((bytes[0] >> 6)  & 0x3);
            // Version sits in bits 3–5 of byte 0 and mode in bits 0–2, so 0x23 gives version 4 and
            // mode 3 (Client).
            packet.VersionNumber    = (                bytes[0] >> 3)           & 0x7;
            packet.Mode             = (NtpPacketMode)( bytes[0]                 & 0x7);
            packet.Stratum          = (NtpPacketStratum)bytes[1];
            // The poll byte is a power-of-two exponent in seconds, so 6 becomes 64 seconds.
            packet.PollInterval     = new TimeSpan(0, 0, 0, (int)Math.Pow(2, bytes[2]));
            packet.Precision        = TimeSpan.Zero; // not implemented
            // Root delay and dispersion stay as raw signed big-endian 32-bit values and are not
            // converted to time.
            packet.RootDelay        = BitConverter.ToInt32(                                        new byte[] { bytes[7], bytes[6], bytes[5], bytes[4] }, 0);
            packet.RootDispersion   = BitConverter.ToInt32(                                       new byte[] { bytes[11], bytes[10], bytes[9], bytes[8] }, 0);
            // An all-zero timestamp comes back as null.
            packet.ReferenceTimestamp = GetTimestamp(bytes, 16);
            packet.OriginateTimestamp = GetTimestamp(bytes, 24);
            packet.ReceiveTimestamp   = GetTimestamp(bytes, 32);
            packet.TransmitTimestamp  = GetTimestamp(bytes, 40);

            return packet;
        }

        public NtpPacketLeapIndicator LeapIndicator
        {
            get;
            private set;
        }

        public int VersionNumber
        {
            get;
            private set;
        }

        public NtpPacketMode Mode
        {
            get;
            private set;
        }

        public NtpPacketStratum Stratum
        {
            get;
            private set;
        }

        public TimeSpan PollInterval
        {
            get;
            private set;
        }

        public TimeSpan Precision
        {
            get;
            private set;
        }

        public int RootDelay
        {
            get;
            private set;
        }

        public int RootDispersion
        {
            get;
            private set;
        }

        public int ReferenceClockIdentifier
        {
            get;
            private set;
        }

        public DateTime? ReferenceTimestamp
        {
            get;
            private set;
        }

        public DateTime? OriginateTimestamp
        {
            get;
            private set;
        }

        public DateTime? ReceiveTimestamp
        {
            get;
            private set;
        }

        public DateTime? TransmitTimestamp
        {
            get;
            private set;
        }

        /// <summary>
        /// Decodes the 8-byte timestamp at offset, and the caller must make sure offset+8 fits in
        /// the array.
        /// </summary>
        private static DateTime? GetTimestamp(byte[] bytes, int offset)
        {
            // Seconds and fraction are unsigned big-endian words read into longs, so values in the
            // upper half of the range stay positive.
            long seconds = BitConverter.ToUInt32(new byte[] { bytes[offset+3], bytes[offset+2], bytes[offset+1], bytes[offset+0] }, 0);
            long fraction = BitConverter.ToUInt32(new byte[] { bytes[offset+7], bytes[offset+6], bytes[offset+5], bytes[offset+4] }, 0);

            if (seconds == 0 && fraction == 0)
                return null;

            var time = new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
            time = time.AddTicks(seconds * TimeSpan.TicksPerSecond);
            // The fraction counts units of 2^-32 s, so 0x80000000 is 0.5 s and adds 5,000,000
            // ticks.
            time = time.AddTicks((long)((fraction / Math.Pow(2, 32)) * TimeSpan.TicksPerSecond));

            return time;
        }

        /// <summary>
        /// Inverse of the overload above; null becomes eight zero bytes, which the parser reads
        /// back as null.
        /// </summary>
        private static byte[] GetTimestamp(DateTime? timestamp)
        {
            if (timestamp == null)
                return new byte[8];

            var time = timestamp.Value;
            // Local times are converted to UTC, while Unspecified is taken as UTC already.
            if (time.Kind == DateTimeKind.Local)
                time = time.ToUniversalTime();

            var origin = new DateTime(1900, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);
            var timeSpan = time - origin;

            // The cast truncates to whole seconds, and the remainder goes into the fraction below.
            uint seconds = (uint)timeSpan.TotalSeconds;
            var secondsData = BitConverter.GetBytes(seconds);

            var wholeSecondTime = origin.AddSeconds(seconds);
            // Remaining ticks become 2^-32 s units, clamped from below at zero; 2,500,000 ticks
            // left (0.25 s) give 0x40000000.
            uint fraction = (uint)Math.Min(Math.Max((time.Ticks - wholeSecondTime.Ticks) / (double)TimeSpan.TicksPerSecond * Math.Pow(2, 32), 0), Math.Pow(2, 32));
            var fractionData = BitConverter.GetBytes(fraction);

            // Both words are written most significant byte first, matching the order the parser
            // reads.
            return new byte[] {
                secondsData[3], secondsData[2], secondsData[1], secondsData[0],
                fractionData[3], fractionData[2], fractionData[1], fractionData[0] };
        }
    }
}
