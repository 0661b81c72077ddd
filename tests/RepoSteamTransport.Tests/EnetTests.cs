using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    /// <summary>The virtual server's ENet rules, spoken raw over UDP with the plug-in's own codec.</summary>
    public class EnetTests : TestBase
    {
        private readonly UdpClient _udp = new UdpClient();

        private void Send(int challenge, byte[] command)
        {
            var d = EnetCodec.BuildDatagram(0, 1, challenge, new List<byte[]> { command });
            _udp.Send(d, d.Length);
        }

        /// <summary>The commands received within the time; with frames, Update runs (and with it the retransmit pump).</summary>
        private List<EnetCodec.IncomingCommand> Receive(int ms, bool frames = false)
        {
            var got = new List<EnetCodec.IncomingCommand>();
            var deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < deadline)
            {
                if (frames) Game.Call("Update");
                while (_udp.Available > 0)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    if (EnetCodec.TryParseDatagram(_udp.Receive(ref from), out _, out _, out _, out var cmds)) got.AddRange(cmds);
                }
                Thread.Sleep(15);
            }
            return got;
        }

        private static bool IsAckOf(EnetCodec.IncomingCommand c, int seq) => c.Type == EnetCodec.CT_ACK && EnetCodec.ReadIntBE(c.Raw, 12) == seq;

        [Fact]
        public void ConnectAckDuplicateRetransmitPingAndNewChallenge()
        {
            SdrFabric.StartHost();
            _udp.Connect(IPAddress.Loopback, 7777);
            var connect = new byte[12];
            connect[0] = EnetCodec.CT_CONNECT; connect[2] = 1;
            EnetCodec.WriteIntBE(connect, 4, 12);
            EnetCodec.WriteIntBE(connect, 8, 1);
            Send(0x1111, connect);
            var got = Receive(300);
            Assert.Contains(got, c => c.Type == EnetCodec.CT_VERIFYCONNECT);
            Assert.Contains(got, c => IsAckOf(c, 1));

            // The init (reliable seq 1) is acked and answered; its duplicate is acked only.
            var init = EnetCodec.BuildReliablePayload(0, 1, new byte[] { 0xF3, 0 });
            Send(0x1111, init);
            got = Receive(300);
            var answer = Assert.Single(got, c => c.Type == EnetCodec.CT_SENDRELIABLE);
            Assert.Equal(new byte[] { 0xF3, 1 }, answer.Payload);
            Assert.Contains(got, c => IsAckOf(c, 1));
            Send(0x1111, init);
            got = Receive(300);
            Assert.Contains(got, c => IsAckOf(c, 1));
            Assert.DoesNotContain(got, c => c.Type == EnetCodec.CT_SENDRELIABLE);

            // Unacked, the answer is sent again (every 250 ms); once acked, no more.
            Assert.Contains(Receive(700, frames: true), c => c.Type == EnetCodec.CT_SENDRELIABLE && c.ReliableSeq == answer.ReliableSeq);
            Send(0x1111, EnetCodec.BuildAck(answer, 0));
            Receive(100);
            Assert.DoesNotContain(Receive(700, frames: true), c => c.Type == EnetCodec.CT_SENDRELIABLE);

            // A ping is answered with a ping.
            Send(0x1111, EnetCodec.BuildPing());
            Assert.Contains(Receive(300), c => c.Type == EnetCodec.CT_PING);

            // ENet counts reliable sequences per channel, and a command may arrive ahead of a lost one:
            // each is answered once.
            foreach (var (channel, seq, answered) in new[] { (1, 1, true), (0, 3, true), (0, 2, true), (0, 3, false) })
            {
                Send(0x1111, EnetCodec.BuildReliablePayload((byte)channel, seq, new byte[] { 0xF3, 0 }));
                Assert.Equal(answered, Receive(300).Any(c => c.Type == EnetCodec.CT_SENDRELIABLE));
            }

            // A new challenge resets the session: reliable seq 1 counts again, and the server's own sequence restarts.
            Send(0x2222, connect);
            Receive(200);
            Send(0x2222, init);
            Assert.Contains(Receive(300), c => c.Type == EnetCodec.CT_SENDRELIABLE && c.ReliableSeq == answer.ReliableSeq && c.Payload.SequenceEqual(new byte[] { 0xF3, 1 }));
            Send(0x2222, EnetCodec.BuildDisconnect());
            _udp.Dispose();
        }

        // A command whose size field reads negative, and an unreliable command too short for its
        // sequence number at the datagram's end, make the datagram malformed.
        [Fact]
        public void CommandSizesThatDoNotFitAreRefused()
        {
            var negative = EnetCodec.BuildPing();
            EnetCodec.WriteIntBE(negative, 4, -12);
            var shortUnreliable = EnetCodec.BuildPing();
            shortUnreliable[0] = EnetCodec.CT_SENDUNRELIABLE;
            foreach (var cmd in new[] { negative, shortUnreliable })
                Assert.False(EnetCodec.TryParseDatagram(EnetCodec.BuildDatagram(0, 1, 1, new List<byte[]> { cmd }), out _, out _, out _, out _));
        }
    }
}
