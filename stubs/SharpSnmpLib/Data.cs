// Stand-in for the Lextm.SharpSnmpLib library (not served by any registry here), written from
// FMUSnmpUtil's calls: SNMP data types, variables and their BER encoding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    /// <summary>
    /// Only part of the library's type codes are listed here. Trap, inform and some other codes
    /// that the library defines have no member, so casting such a tag gives an unnamed enum value.
    /// </summary>
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        Sequence = 0x30,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
        GetRequestPdu = 0xA0,
        GetNextRequestPdu = 0xA1,
        ResponsePdu = 0xA2,
        SetRequestPdu = 0xA3,
        GetBulkRequestPdu = 0xA5,
        ReportPdu = 0xA8
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        byte[] ToBytes();
    }

    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message) { }
        public SnmpException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class ObjectIdentifier : ISnmpData, IEquatable<ObjectIdentifier>
    {
        private readonly uint[] _arcs;

        public ObjectIdentifier(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            try
            {
                _arcs = text.Trim().TrimStart('.').Split('.').Select(s => uint.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
            catch (FormatException e)
            {
                throw new ArgumentException("not an object identifier: " + text, nameof(text), e);
            }
            if (_arcs.Length < 2) throw new ArgumentException("not an object identifier: " + text, nameof(text));
        }

        internal ObjectIdentifier(uint[] arcs)
        {
            _arcs = arcs;
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        public byte[] ToBytes()
        {
            var body = new MemoryStream();
            Ber.WriteBase128(body, _arcs[0] * 40 + _arcs[1]);
            for (int i = 2; i < _arcs.Length; i++) Ber.WriteBase128(body, _arcs[i]);
            return Ber.Tlv(0x06, body.ToArray());
        }

        internal static ObjectIdentifier Decode(byte[] buf, int start, int length)
        {
            var arcs = new List<uint>();
            uint value = 0;
            for (int i = start; i < start + length; i++)
            {
                value = (value << 7) | (uint)(buf[i] & 0x7F);
                if ((buf[i] & 0x80) == 0)
                {
                    if (arcs.Count == 0)
                    {
                        uint first = Math.Min(value / 40, 2);
                        arcs.Add(first);
                        arcs.Add(value - first * 40);
                    }
                    else
                    {
                        arcs.Add(value);
                    }
                    value = 0;
                }
            }
            return new ObjectIdentifier(arcs.ToArray());
        }

        public bool Equals(ObjectIdentifier other) => !(other is null) && _arcs.SequenceEqual(other._arcs);
        public override bool Equals(object obj) => Equals(obj as ObjectIdentifier);
        public override int GetHashCode() => _arcs.Aggregate(17, (h, a) => h * 31 + (int)a);
        public static bool operator ==(ObjectIdentifier a, ObjectIdentifier b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ObjectIdentifier a, ObjectIdentifier b) => !(a == b);
        public override string ToString() => string.Join(".", _arcs);
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text ?? "")) { }

        /// <summary>
        /// A null array becomes an empty string here, and the string constructor above does the
        /// same with null text, whereas the library throws ArgumentNullException for null content.
        /// </summary>
        public OctetString(byte[] raw)
        {
            _raw = raw ?? new byte[0];
        }

        public SnmpType TypeCode => SnmpType.OctetString;
        public byte[] GetRaw() => (byte[])_raw.Clone();
        public byte[] ToBytes() => Ber.Tlv(0x04, _raw);
        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;

        public Integer32(int value)
        {
            _value = value;
        }

        public SnmpType TypeCode => SnmpType.Integer32;
        public int ToInt32() => _value;
        public byte[] ToBytes() => Ber.Tlv(0x02, Ber.IntegerContent(_value));
        public override string ToString() => _value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any other value decoded from an answer: kept as its raw encoding, shown as SNMP tools do.
    /// </summary>
    internal sealed class DecodedData : ISnmpData
    {
        private readonly byte[] _encoded;
        private readonly string _text;

        public DecodedData(SnmpType type, byte[] encoded, string text)
        {
            TypeCode = type;
            _encoded = encoded;
            _text = text;
        }

        public SnmpType TypeCode { get; }
        public byte[] ToBytes() => _encoded;
        public override string ToString() => _text;
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, null) { }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data ?? new DecodedData(SnmpType.Null, new byte[] { 0x05, 0x00 }, "Null");
        }

        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
    }

    /// <summary>
    /// Basic Encoding Rules, as much as SNMP messages need.
    /// </summary>
    internal static class Ber
    {
        public static byte[] Tlv(int tag, byte[] content)
        {
            var s = new MemoryStream();
            s.WriteByte((byte)tag);
            int len = content.Length;
            if (len < 0x80)
            {
                s.WriteByte((byte)len);
            }
            else
            {
                var lenBytes = new List<byte>();
                for (int l = len; l > 0; l >>= 8) lenBytes.Insert(0, (byte)(l & 0xFF));
                s.WriteByte((byte)(0x80 | lenBytes.Count));
                s.Write(lenBytes.ToArray(), 0, lenBytes.Count);
            }
            s.Write(content, 0, content.Length);
            return s.ToArray();
        }

        public static byte[] Sequence(int tag, params byte[][] parts) => Tlv(tag, parts.SelectMany(p => p).ToArray());

        public static byte[] IntegerContent(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            } while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes.ToArray();
        }

        public static byte[] Integer(long value) => Tlv(0x02, IntegerContent(value));
        public static byte[] Octets(byte[] value) => Tlv(0x04, value ?? new byte[0]);

        public static void WriteBase128(Stream s, uint value)
        {
            var bytes = new List<byte> { (byte)(value & 0x7F) };
            for (value >>= 7; value > 0; value >>= 7) bytes.Insert(0, (byte)(0x80 | (value & 0x7F)));
            s.Write(bytes.ToArray(), 0, bytes.Count);
        }

        /// <summary>
        /// Reads one tag and length at pos; gives the content's start and length.
        /// </summary>
        public static int Read(byte[] buf, ref int pos, out int start, out int length)
        {
            if (pos + 2 > buf.Length) throw new SnmpException("truncated message");
            int tag = buf[pos++];
            int len = buf[pos++];
            if ((len & 0x80) != 0)
            {
                int count = len & 0x7F;
                if (count > 4 || pos + count > buf.Length) throw new SnmpException("bad length");
                len = 0;
                for (int i = 0; i < count; i++) len = (len << 8) | buf[pos++];
            }
            if (len < 0 || pos + len > buf.Length) throw new SnmpException("truncated message");
            start = pos;
            length = len;
            pos += len;
            return tag;
        }

        public static long ReadInteger(byte[] buf, ref int pos)
        {
            if (Read(buf, ref pos, out int start, out int length) != 0x02) throw new SnmpException("integer expected");
            return Number(buf, start, length, true);
        }

        public static byte[] ReadOctets(byte[] buf, ref int pos)
        {
            if (Read(buf, ref pos, out int start, out int length) != 0x04) throw new SnmpException("octet string expected");
            return Slice(buf, start, length);
        }

        public static byte[] Slice(byte[] buf, int start, int length)
        {
            var r = new byte[length];
            Array.Copy(buf, start, r, 0, length);
            return r;
        }

        private static long Number(byte[] buf, int start, int length, bool signed)
        {
            long v = (signed && length > 0 && (buf[start] & 0x80) != 0) ? -1 : 0;
            for (int i = 0; i < length; i++) v = (v << 8) | buf[start + i];
            return v;
        }

        /// <summary>
        /// IP addresses, counters, gauges, time ticks, opaque values and unknown tags all come back
        /// as the internal DecodedData rather than the library's own IP, Counter32, Gauge32,
        /// TimeTicks, Counter64 or Opaque classes. Code that casts a decoded value to one of those
        /// classes therefore fails with this stub; only the text form and the raw encoding are
        /// kept.
        /// </summary>
        public static ISnmpData DecodeValue(byte[] buf, ref int pos)
        {
            int at = pos;
            int tag = Read(buf, ref pos, out int start, out int length);
            byte[] encoded = Slice(buf, at, pos - at);
            switch (tag)
            {
                case 0x02: return new Integer32((int)Number(buf, start, length, true));
                case 0x04: return new OctetString(Slice(buf, start, length));
                case 0x06: return ObjectIdentifier.Decode(buf, start, length);
                case 0x40: return new DecodedData(SnmpType.IPAddress, encoded, string.Join(".", Slice(buf, start, length)));
                case 0x41:
                case 0x42:
                case 0x43:
                case 0x46:
                    return new DecodedData((SnmpType)tag, encoded, ((ulong)Number(buf, start, length, false)).ToString(CultureInfo.InvariantCulture));
                case 0x80: return new DecodedData(SnmpType.NoSuchObject, encoded, "NoSuchObject");
                case 0x81: return new DecodedData(SnmpType.NoSuchInstance, encoded, "NoSuchInstance");
                case 0x82: return new DecodedData(SnmpType.EndOfMibView, encoded, "EndOfMibView");
                case 0x05: return new DecodedData(SnmpType.Null, encoded, "Null");
                default: return new DecodedData((SnmpType)tag, encoded, BitConverter.ToString(Slice(buf, start, length)).Replace('-', ' '));
            }
        }
    }
}
