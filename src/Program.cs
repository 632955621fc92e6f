using System;
using System.Net;
using System.Net.Sockets;

namespace Tempora
{
    static class Program
    {
        static void Main(string[] args)
        {
            // NTP's own port unless another is given; 123 needs the privilege to bind it.
            var port = args.Length > 0 ? int.Parse(args[0]) : 123;
            var server = new UdpClient(port);
            Console.WriteLine("Tempora serves NTP on UDP port " + port);

            while (true)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                var data = server.Receive(ref sender);
                var arrivalTime = DateTime.UtcNow;

                NtpPacket packet;
                try
                {
                    packet = NtpPacket.ParseBytes(data);
                }
                catch (ArgumentException)
                {
                    // Too short to be an NTP packet: no reply.
                    continue;
                }

                var reply = NtpPacket.GetBytes(DateTime.UtcNow, packet, arrivalTime);
                server.Send(reply, reply.Length, sender);
            }
        }
    }
}
