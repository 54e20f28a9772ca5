/*
 * Splits a protobuf-encoded message into a flat list of fields without using a schema. Fields
 * reads each tag with Varint. It keeps varint and fixed-width values in Value and length-delimited
 * payloads in Bytes, as slices of the input. It stops at a zero field number, an unsupported wire
 * type or malformed data, returning the fields read so far.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalmeDor.Games;

internal readonly struct ProtoField
{
    public ProtoField(int number, int wire, ulong value, ReadOnlyMemory<byte> bytes)
    {
        Number = number; Wire = wire; Value = value; Bytes = bytes;
    }

    public int Number { get; }
    public int Wire { get; }
    public ulong Value { get; }
    public ReadOnlyMemory<byte> Bytes { get; }

    /// Wire type 2 only.
    public string Text => Encoding.UTF8.GetString(Bytes.Span);
}

internal static class Proto
{
    public static List<ProtoField> Fields(ReadOnlyMemory<byte> msg)
    {
        var outList = new List<ProtoField>();
        var d = msg.Span;
        int i = 0;
        try
        {
            while (i < d.Length)
            {
                ulong key = Varint(d, ref i);
                // Example: tag byte 0x12 gives field 2 with wire type 2.
                int number = (int)(key >> 3);
                int wire = (int)(key & 7);
                if (number <= 0) break;
                switch (wire)
                {
                    case 0: outList.Add(new ProtoField(number, 0, Varint(d, ref i), default)); break;
                    case 1: outList.Add(new ProtoField(number, 1, BitConverter.ToUInt64(d.Slice(i, 8)), default)); i += 8; break;
                    case 2:
                        // A length too large for int throws inside checked. It is caught below,
                        // like a read past the end, and the fields read so far are kept.
                        int len = checked((int)Varint(d, ref i));
                        if (len < 0 || i + len > d.Length) return outList;
                        outList.Add(new ProtoField(number, 2, 0, msg.Slice(i, len)));
                        i += len;
                        break;
                    case 5: outList.Add(new ProtoField(number, 5, BitConverter.ToUInt32(d.Slice(i, 4)), default)); i += 4; break;
                    default: return outList;
                }
            }
        }
        catch { }
        return outList;
    }

    private static ulong Varint(ReadOnlySpan<byte> d, ref int i)
    {
        ulong value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            byte b = d[i++];
            // Each byte supplies seven bits, least significant first: 0xAC 0x02 gives 44 + 2×128 =
            // 300.
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) return value;
        }
        // Ten bytes with the high bit still set exceed 64 bits.
        throw new FormatException("varint too long");
    }

    public static ProtoField? First(this List<ProtoField> fields, int number)
    {
        foreach (var f in fields) if (f.Number == number) return f;
        return null;
    }
}
