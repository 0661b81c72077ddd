/*
 * Encodes and decodes ENet datagrams at the byte level. TryParseDatagram splits a received
 * datagram into its 12-byte header fields and a list of commands. The Build methods produce single
 * command bodies (ack, reliable send, verify-connect, disconnect, ping), which BuildDatagram then
 * places behind a header. All multi-byte fields are big-endian, and the class keeps no state, so
 * callers supply the peer id, time, challenge and sequence numbers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Client.Photon;
using Steamworks;
using Steamworks.Data;

namespace RepoSteamTransport.Transport
{
    // ---------------------------------------------------------------- ENet codec

    public static class EnetCodec
    {
        // ENet protocol constants.
        public const byte CT_ACK = 1;
        public const byte CT_CONNECT = 2;
        public const byte CT_VERIFYCONNECT = 3;
        public const byte CT_DISCONNECT = 4;
        public const byte CT_PING = 5;
        public const byte CT_SENDRELIABLE = 6;
        public const byte CT_SENDUNRELIABLE = 7;
        public const byte CT_SENDFRAGMENT = 8;
        public const byte CT_SENDUNSEQUENCED = 11;

        public const int HeaderSize = 12; // ENet command header size
        public const int DatagramHeaderSize = 12; // ENet datagram header size

        /// <summary>
        /// Bit 0 of a command's flags byte asks the receiver for an ack. BuildReliablePayload sets
        /// it, and the ack, verify, disconnect and ping builders leave it clear.
        /// </summary>
        public static bool IsFlaggedReliable(byte flags) => (flags & 1) != 0;

        /// <summary>
        /// Each byte is promoted to int before shifting, so a first byte of 0x80 or more gives a
        /// negative result; for example, 80 00 00 01 reads as int.MinValue + 1.
        /// </summary>
        public static int ReadIntBE(byte[] b, int off) => (b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3];
        public static void WriteIntBE(byte[] b, int off, int v) { b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16); b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v; }
        /// <summary>
        /// Only the low 16 bits of v are written, high byte first.
        /// </summary>
        public static void WriteShortBE(byte[] b, int off, int v) { b[off] = (byte)(v >> 8); b[off + 1] = (byte)v; }

        /// <summary>
        /// One parsed command. Payload stays null when nothing follows the header (and the 4-byte
        /// unreliable sequence, where present).
        /// </summary>
        public struct IncomingCommand
        {
            public byte Type;
            public byte Channel;
            public byte Flags;
            public int Size;
            public int ReliableSeq;     // ReliableSequenceNumber (offset 8) - ack key
            public int UnreliableSeq;   // UnreliableSequenceNumber (offset 12) - unreliable/unsequenced commands only
            public byte[] Payload;      // event payload
            public byte[] Raw;          // original bytes (ack / verify)
        }

        /// <summary>
        /// Returns false for a null datagram, one shorter than 12 bytes, or any command whose
        /// header or declared size runs past the end. The out values read before such a failure
        /// keep their values, and commands then holds only the commands parsed so far.
        /// </summary>
        public static bool TryParseDatagram(byte[] datagram, out int peerId, out int timeInt, out int challenge, out List<IncomingCommand> commands)
        {
            peerId = 0; timeInt = 0; challenge = 0; commands = null;
            if (datagram == null || datagram.Length < DatagramHeaderSize) return false;
            // The peer id comes from bytes 0-1. Byte 2 is not read, and byte 3 is the command
            // count.
            peerId = (datagram[0] << 8) | datagram[1];
            int cmdCount = datagram[3];
            timeInt = ReadIntBE(datagram, 4);
            challenge = ReadIntBE(datagram, 8);
            commands = new List<IncomingCommand>(cmdCount);
            int off = DatagramHeaderSize;
            for (int i = 0; i < cmdCount; i++)
            {
                if (off + HeaderSize > datagram.Length) return false;
                var cmd = new IncomingCommand
                {
                    Type = datagram[off],
                    Channel = datagram[off + 1],
                    Flags = datagram[off + 2],
                    Size = ReadIntBE(datagram, off + 4),
                    ReliableSeq = ReadIntBE(datagram, off + 8),
                };
                // This check also keeps off advancing by at least 12 each pass, so a corrupt size
                // cannot stall the loop or read past the array.
                if (cmd.Size < HeaderSize || cmd.Size > datagram.Length - off) return false;
                cmd.Raw = new byte[cmd.Size];
                int extra = 0;
                // Unreliable and unsequenced commands put a 4-byte unreliable sequence after the
                // header, so their payload starts 16 bytes in. For example, Size 30 gives a
                // 14-byte payload.
                if (cmd.Type == CT_SENDUNRELIABLE || cmd.Type == CT_SENDUNSEQUENCED)
                {
                    extra = 4;
                    if (cmd.Size < 16) return false;
                    cmd.UnreliableSeq = ReadIntBE(datagram, off + HeaderSize);
                }
                // Raw holds the whole command, header included, while Payload excludes the header.
                Array.Copy(datagram, off, cmd.Raw, 0, cmd.Size);
                int payOff = off + HeaderSize + extra;
                int payLen = cmd.Size - HeaderSize - extra;
                if (payLen > 0)
                {
                    cmd.Payload = new byte[payLen];
                    Array.Copy(datagram, payOff, cmd.Payload, 0, payLen);
                }
                commands.Add(cmd);
                off += cmd.Size;
            }
            return true;
        }

        /// <summary>Build an outgoing ENet datagram from pre-built command bodies.</summary>
        public static byte[] BuildDatagram(int clientPeerId, int timeInt, int challenge, List<byte[]> commands)
        {
            int total = DatagramHeaderSize;
            foreach (var c in commands) total += c.Length;
            var d = new byte[total];
            // The layout mirrors what TryParseDatagram reads: peer id in bytes 0-1, zero in byte
            // 2, count in byte 3, then time and challenge.
            WriteShortBE(d, 0, clientPeerId);
            d[2] = 0;
            d[3] = (byte)commands.Count;
            WriteIntBE(d, 4, timeInt);
            WriteIntBE(d, 8, challenge);
            int off = DatagramHeaderSize;
            foreach (var c in commands)
            {
                Buffer.BlockCopy(c, 0, d, off, c.Length);
                off += c.Length;
            }
            return d;
        }

        /// <summary>
        /// A 20-byte ack on the acked command's channel. The header has size 20 and sequence 0,
        /// followed by the acked reliable sequence at offset 12 and the echoed sent time at offset
        /// 16.
        /// </summary>
        public static byte[] BuildAck(IncomingCommand cmd, int sentTime)
        {
            var ack = new byte[20];
            ack[0] = CT_ACK;
            ack[1] = cmd.Channel;
            ack[2] = 0;
            ack[3] = 4;
            WriteIntBE(ack, 4, 20);
            WriteIntBE(ack, 8, 0);
            WriteIntBE(ack, 12, cmd.ReliableSeq);
            WriteIntBE(ack, 16, sentTime);
            return ack;
        }

        /// <summary>Reliable command carrying `payload` (the Photon event wrapper) on `channelId` with ENet sequence `seq`.</summary>
        public static byte[] BuildReliablePayload(byte channelId, int seq, byte[] payload)
        {
            // A null payload gives a 12-byte header-only command. The size field always equals the
            // whole command length; for example, a 100-byte payload gives 112.
            var cmd = new byte[HeaderSize + (payload?.Length ?? 0)];
            cmd[0] = CT_SENDRELIABLE;
            cmd[1] = channelId;
            cmd[2] = (byte)(1 << 0); // ENetProtocolFlags.CommandFlagAcknowledge (always ack).
            cmd[3] = 4;
            WriteIntBE(cmd, 4, cmd.Length);
            WriteIntBE(cmd, 8, seq);
            if (payload != null && payload.Length > 0) Buffer.BlockCopy(payload, 0, cmd, HeaderSize, payload.Length);
            return cmd;
        }

        /// <summary>
        /// Copies the client's connect command and changes only its type, flags and sequence.
        /// Channel, size and everything after the header are echoed back unchanged.
        /// </summary>
        public static byte[] BuildVerifyConnect(byte[] connectCmd)
        {
            var vc = new byte[connectCmd.Length];
            Buffer.BlockCopy(connectCmd, 0, vc, 0, connectCmd.Length);
            vc[0] = CT_VERIFYCONNECT;
            vc[2] = 0;
            WriteIntBE(vc, 8, 0);
            return vc;
        }

        /// <summary>
        /// Disconnect and ping are both 12-byte header-only commands on channel 0, with flags and
        /// sequence zero, so the peer is not asked to ack them.
        /// </summary>
        public static byte[] BuildDisconnect()
        {
            var d = new byte[HeaderSize];
            d[0] = CT_DISCONNECT;
            d[1] = 0;
            d[2] = 0;
            d[3] = 4;
            WriteIntBE(d, 4, HeaderSize);
            WriteIntBE(d, 8, 0);
            return d;
        }

        public static byte[] BuildPing()
        {
            var p = new byte[HeaderSize];
            p[0] = CT_PING;
            p[1] = 0;
            p[2] = 0;
            p[3] = 4;
            WriteIntBE(p, 4, HeaderSize);
            WriteIntBE(p, 8, 0);
            return p;
        }
    }
}
