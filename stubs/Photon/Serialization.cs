// Stand-in for Photon's serialization (ExitGames.Client.Photon): the message types, the Hashtable,
// custom-type registration and the GpBinaryV16 wire format (big-endian; type codes as Photon
// publishes them). Protocol18 encodes as Protocol16 does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ExitGames.Client.Photon
{
    public class StreamBuffer : MemoryStream
    {
        public StreamBuffer(int size = 0) : base(size) { }
        public StreamBuffer(byte[] buffer) : base(buffer) { }
    }

    /// <summary>
    /// Photon's own Hashtable derives from the generic Dictionary&lt;object, object&gt;; this one
    /// derives from the non-generic System.Collections.Hashtable instead.
    /// </summary>
    public class Hashtable : System.Collections.Hashtable { }

    public class ParameterDictionary : Dictionary<byte, object> { }

    public class ByteArraySlice
    {
        public byte[] Buffer;
        public int Offset;
        public int Count;
        public ByteArraySlice(byte[] buffer, int offset = 0, int count = 0) { Buffer = buffer; Offset = offset; Count = count; }
    }

    public class OperationRequest
    {
        public byte OperationCode;
        public ParameterDictionary Parameters = new ParameterDictionary();
    }

    public class OperationResponse
    {
        public byte OperationCode;
        public short ReturnCode;
        public string DebugMessage;
        public ParameterDictionary Parameters = new ParameterDictionary();
    }

    public class EventData
    {
        public byte Code;
        public ParameterDictionary Parameters = new ParameterDictionary();
        public int Sender => Parameters.TryGetValue(254, out var s) && s is int n ? n : -1;
        public object CustomData => Parameters.TryGetValue(245, out var d) ? d : null;
    }

    public enum SerializationProtocol { GpBinaryV16, GpBinaryV18 }

    public delegate byte[] SerializeMethod(object customObject);
    public delegate object DeserializeMethod(byte[] serializedCustomObject);
    public delegate short SerializeStreamMethod(StreamBuffer outStream, object customobject);
    public delegate object DeserializeStreamMethod(StreamBuffer inStream, short length);

    public static class Protocol
    {
        internal class CustomType
        {
            public Type Type; public byte Code;
            public SerializeMethod Serialize; public DeserializeMethod Deserialize;
            public SerializeStreamMethod SerializeStream; public DeserializeStreamMethod DeserializeStream;
        }
        internal static readonly Dictionary<byte, CustomType> ByCode = new Dictionary<byte, CustomType>();

        private static CustomType Claim(Type type, byte typeCode)
        {
            lock (ByCode)
            {
                // Photon refuses a registration whose type code or type is already taken, but here
                // registering the same type under the same code again succeeds and replaces its
                // serialize and deserialize functions.
                if (ByCode.TryGetValue(typeCode, out var taken)) return taken.Type == type ? taken : null;
                foreach (var other in ByCode.Values) if (other.Type == type) return null;
                return ByCode[typeCode] = new CustomType { Type = type, Code = typeCode };
            }
        }

        public static bool TryRegisterType(Type type, byte typeCode, SerializeMethod serializeFunction, DeserializeMethod deserializeFunction)
        {
            var entry = Claim(type, typeCode);
            if (entry == null) return false;
            entry.Serialize = serializeFunction; entry.Deserialize = deserializeFunction;
            return true;
        }

        public static bool TryRegisterType(Type type, byte typeCode, SerializeStreamMethod serializeFunction, DeserializeStreamMethod deserializeFunction)
        {
            var entry = Claim(type, typeCode);
            if (entry == null) return false;
            entry.SerializeStream = serializeFunction; entry.DeserializeStream = deserializeFunction;
            return true;
        }
    }

    public abstract class IProtocol
    {
        public enum DeserializationFlags { None }

        public abstract void Serialize(StreamBuffer dout, object serObject, bool setType);
        public abstract void SerializeShort(StreamBuffer dout, short serObject, bool setType);
        public abstract object Deserialize(StreamBuffer din, byte type);
        public abstract void SerializeOperationRequest(StreamBuffer stream, OperationRequest request, bool setType);
        public abstract void SerializeOperationResponse(StreamBuffer stream, OperationResponse response, bool setType);
        public abstract void SerializeEventData(StreamBuffer stream, EventData eventData, bool setType);
        public abstract OperationRequest DeserializeOperationRequest(StreamBuffer din, DeserializationFlags flags);
        public abstract OperationResponse DeserializeOperationResponse(StreamBuffer stream, DeserializationFlags flags);
        public abstract EventData DeserializeEventData(StreamBuffer din, EventData target, DeserializationFlags flags);
    }

    public class Protocol16 : IProtocol
    {
        // ---------------------------------------------------------------- primitives
        private static void Put(Stream s, long value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(value >> (8 * i)));
        }

        private static long Get(Stream s, int bytes)
        {
            long v = 0;
            for (int i = 0; i < bytes; i++)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                v = (v << 8) | (byte)b;
            }
            return v;
        }

        private static byte[] Take(Stream s, int count)
        {
            var data = new byte[count];
            if (count < 0 || s.Read(data, 0, count) != count) throw new EndOfStreamException();
            return data;
        }

        private void PutString(StreamBuffer s, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            Put(s, bytes.Length, 2);
            s.Write(bytes, 0, bytes.Length);
        }

        private void PutParameters(StreamBuffer s, Dictionary<byte, object> parameters)
        {
            Put(s, parameters?.Count ?? 0, 2);
            if (parameters == null) return;
            foreach (var kv in parameters) { s.WriteByte(kv.Key); Serialize(s, kv.Value, true); }
        }

        private ParameterDictionary GetParameters(StreamBuffer s)
        {
            var result = new ParameterDictionary();
            int count = (short)Get(s, 2);
            for (int i = 0; i < count; i++)
            {
                byte key = (byte)Get(s, 1);
                result[key] = Deserialize(s, (byte)Get(s, 1));
            }
            return result;
        }

        public override void SerializeShort(StreamBuffer dout, short serObject, bool setType)
        {
            if (setType) dout.WriteByte(107);
            Put(dout, serObject, 2);
        }

        // ---------------------------------------------------------------- values
        public override void Serialize(StreamBuffer s, object value, bool setType)
        {
            void Type(byte code) { if (setType) s.WriteByte(code); }
            switch (value)
            {
                case null: Type(42); break;
                case byte b: Type(98); s.WriteByte(b); break;
                case bool f: Type(111); s.WriteByte(f ? (byte)1 : (byte)0); break;
                case short sh: SerializeShort(s, sh, setType); break;
                case int n: Type(105); Put(s, n, 4); break;
                case long l: Type(108); Put(s, l, 8); break;
                case float x: Type(102); Put(s, BitConverter.SingleToInt32Bits(x), 4); break;
                case double d: Type(100); Put(s, BitConverter.DoubleToInt64Bits(d), 8); break;
                case string str: Type(115); PutString(s, str); break;
                case byte[] bytes: Type(120); Put(s, bytes.Length, 4); s.Write(bytes, 0, bytes.Length); break;
                case int[] ints: Type(110); Put(s, ints.Length, 4); foreach (var n in ints) Put(s, n, 4); break;
                case string[] strs: Type(97); Put(s, strs.Length, 2); foreach (var str in strs) PutString(s, str); break;
                case object[] objs: Type(122); Put(s, objs.Length, 2); foreach (var o in objs) Serialize(s, o, true); break;
                // Photon's Protocol16 gives generic dictionaries their own type code, but this
                // stub writes every IDictionary as a Hashtable with code 104, so a Dictionary<K,
                // V> comes back as a Hashtable.
                case System.Collections.IDictionary table:
                    Type(104); Put(s, table.Count, 2);
                    foreach (System.Collections.DictionaryEntry de in table) { Serialize(s, de.Key, true); Serialize(s, de.Value, true); }
                    break;
                default: SerializeCustom(s, value, setType); break;
            }
        }

        private void SerializeCustom(StreamBuffer s, object value, bool setType)
        {
            Protocol.CustomType custom = null;
            lock (Protocol.ByCode)
                foreach (var c in Protocol.ByCode.Values) if (c.Type == value.GetType()) custom = c;
            if (custom == null) throw new InvalidDataException("cannot serialize type " + value.GetType());
            byte[] data;
            if (custom.Serialize != null) data = custom.Serialize(value);
            else
            {
                var tmp = new StreamBuffer();
                custom.SerializeStream(tmp, value);
                data = tmp.ToArray();
            }
            if (setType) s.WriteByte(99);
            s.WriteByte(custom.Code);
            Put(s, data.Length, 2);
            s.Write(data, 0, data.Length);
        }

        public override object Deserialize(StreamBuffer s, byte type)
        {
            switch (type)
            {
                case 0:
                case 42: return null;
                case 98: return (byte)Get(s, 1);
                case 111: return Get(s, 1) != 0;
                case 107: return (short)Get(s, 2);
                case 105: return (int)Get(s, 4);
                case 108: return Get(s, 8);
                case 102: return BitConverter.Int32BitsToSingle((int)Get(s, 4));
                case 100: return BitConverter.Int64BitsToDouble(Get(s, 8));
                case 115: return Encoding.UTF8.GetString(Take(s, (int)Get(s, 2)));
                case 120: return Take(s, (int)Get(s, 4));
                case 110:
                {
                    var ints = new int[(int)Get(s, 4)];
                    for (int i = 0; i < ints.Length; i++) ints[i] = (int)Get(s, 4);
                    return ints;
                }
                case 97:
                {
                    var strs = new string[(short)Get(s, 2)];
                    for (int i = 0; i < strs.Length; i++) strs[i] = Encoding.UTF8.GetString(Take(s, (int)Get(s, 2)));
                    return strs;
                }
                case 122:
                {
                    var objs = new object[(short)Get(s, 2)];
                    for (int i = 0; i < objs.Length; i++) objs[i] = Deserialize(s, (byte)Get(s, 1));
                    return objs;
                }
                case 104:
                {
                    var table = new Hashtable();
                    int count = (short)Get(s, 2);
                    for (int i = 0; i < count; i++)
                    {
                        var key = Deserialize(s, (byte)Get(s, 1));
                        table[key] = Deserialize(s, (byte)Get(s, 1));
                    }
                    return table;
                }
                case 99:
                {
                    byte code = (byte)Get(s, 1);
                    short length = (short)Get(s, 2);
                    Protocol.CustomType custom;
                    lock (Protocol.ByCode) Protocol.ByCode.TryGetValue(code, out custom);
                    if (custom?.DeserializeStream != null) return custom.DeserializeStream(s, length);
                    var data = Take(s, length);
                    return custom?.Deserialize != null ? custom.Deserialize(data) : data;
                }
                default: throw new InvalidDataException("unknown type code " + type);
            }
        }

        // ---------------------------------------------------------------- messages
        public override void SerializeOperationRequest(StreamBuffer stream, OperationRequest request, bool setType)
        {
            stream.WriteByte(request.OperationCode);
            PutParameters(stream, request.Parameters);
        }

        public override void SerializeOperationResponse(StreamBuffer stream, OperationResponse response, bool setType)
        {
            stream.WriteByte(response.OperationCode);
            Put(stream, response.ReturnCode, 2);
            Serialize(stream, response.DebugMessage, true);
            PutParameters(stream, response.Parameters);
        }

        public override void SerializeEventData(StreamBuffer stream, EventData eventData, bool setType)
        {
            stream.WriteByte(eventData.Code);
            PutParameters(stream, eventData.Parameters);
        }

        public override OperationRequest DeserializeOperationRequest(StreamBuffer din, DeserializationFlags flags) =>
            new OperationRequest { OperationCode = (byte)Get(din, 1), Parameters = GetParameters(din) };

        public override OperationResponse DeserializeOperationResponse(StreamBuffer stream, DeserializationFlags flags)
        {
            var response = new OperationResponse { OperationCode = (byte)Get(stream, 1), ReturnCode = (short)Get(stream, 2) };
            response.DebugMessage = Deserialize(stream, (byte)Get(stream, 1)) as string;
            response.Parameters = GetParameters(stream);
            return response;
        }

        public override EventData DeserializeEventData(StreamBuffer din, EventData target, DeserializationFlags flags)
        {
            var ev = target ?? new EventData();
            ev.Code = (byte)Get(din, 1);
            ev.Parameters = GetParameters(din);
            return ev;
        }
    }

    /// <summary>Stand-in: encodes exactly as Protocol16 does.</summary>
    public class Protocol18 : Protocol16 { }
}
