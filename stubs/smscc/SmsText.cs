// Stand-in for the smscc/smsce SMS libraries (not available here): the data codings shared by the
// SMPP client and the multipart encoder, the text conversions behind them and the PDU field reader
// (shared with the SMSC stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace smscc
{
    /// <summary>The message encodings; each value is the SMPP data_coding byte it is sent with.</summary>
    public enum EncodingEnum
    {
        DataCoding_7Bit = 0x00,    // SMSC default alphabet (GSM 03.38), one septet per octet
        DataCoding_8Bit = 0x04,    // 8-bit data, one octet per character (ISO-8859-1)
        DataCoding_Unicode = 0x08  // UCS-2, big endian
    }

    internal static class SmsText
    {
        // GSM 03.38 default alphabet, indexed by septet; 0x1B is the escape to the extension table.
        const string Gsm = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
                           "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        const string GsmExt = "\f^{}\\[~]|€";
        static readonly byte[] GsmExtCodes = { 0x0A, 0x14, 0x28, 0x29, 0x2F, 0x3C, 0x3D, 0x3E, 0x40, 0x65 };
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static EncodingEnum FromDataCoding(byte dataCoding)
        {
            if (dataCoding == 0x08)
                return EncodingEnum.DataCoding_Unicode;
            if (dataCoding == 0x02 || dataCoding == 0x03 || dataCoding == 0x04)
                return EncodingEnum.DataCoding_8Bit;
            return EncodingEnum.DataCoding_7Bit;
        }

        /// <summary>Octets (septets for 7-bit) the character at index i takes, and how many chars it spans.</summary>
        public static int Cost(string text, int i, EncodingEnum encoding, out int chars)
        {
            chars = 1;
            switch (encoding)
            {
                case EncodingEnum.DataCoding_Unicode:
                    if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length)
                    {
                        chars = 2;
                        return 4;
                    }
                    return 2;
                case EncodingEnum.DataCoding_8Bit:
                    return 1;
                default:
                    return Gsm.IndexOf(text[i]) < 0 && GsmExt.IndexOf(text[i]) >= 0 ? 2 : 1;
            }
        }

        public static byte[] Encode(string text, EncodingEnum encoding)
        {
            if (encoding == EncodingEnum.DataCoding_Unicode)
                return Encoding.BigEndianUnicode.GetBytes(text);
            if (encoding == EncodingEnum.DataCoding_8Bit)
                return Latin1.GetBytes(text);
            List<byte> septets = new List<byte>(text.Length);
            foreach (char c in text)
            {
                int code = c == '\u001b' ? -1 : Gsm.IndexOf(c);
                int ext = GsmExt.IndexOf(c);
                if (code >= 0)
                    septets.Add((byte)code);
                else if (ext >= 0)
                {
                    septets.Add(0x1B);
                    septets.Add(GsmExtCodes[ext]);
                }
                else
                    septets.Add((byte)'?');
            }
            return septets.ToArray();
        }

        public static string Decode(byte[] data, int offset, int count, EncodingEnum encoding)
        {
            if (encoding == EncodingEnum.DataCoding_Unicode)
                return Encoding.BigEndianUnicode.GetString(data, offset, count);
            if (encoding == EncodingEnum.DataCoding_8Bit)
                return Latin1.GetString(data, offset, count);
            StringBuilder sb = new StringBuilder(count);
            for (int i = offset; i < offset + count; i++)
            {
                int septet = data[i] & 0x7F;
                if (septet == 0x1B && i + 1 < offset + count)
                {
                    int ext = Array.IndexOf(GsmExtCodes, data[++i]);
                    sb.Append(ext >= 0 ? GsmExt[ext] : ' ');
                }
                else
                    sb.Append(Gsm[septet]);
            }
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            hex = (hex ?? "").Replace(" ", "");
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return b;
        }

        public static string ToHex(byte[] data, int offset, int count)
        {
            return count == 0 ? "" : BitConverter.ToString(data, offset, count).Replace("-", "");
        }
    }

    /// <summary>Reads the fields of a PDU body in order.</summary>
    internal class PduReader
    {
        readonly byte[] b;
        int at;

        public PduReader(byte[] body) { b = body; }
        public int Byte() { return at < b.Length ? b[at++] : 0; }

        public byte[] Bytes(int n)
        {
            n = Math.Max(0, Math.Min(n, b.Length - at));
            byte[] r = new byte[n];
            Array.Copy(b, at, r, 0, n);
            at += n;
            return r;
        }

        public string CString()
        {
            int end = Array.IndexOf(b, (byte)0, at);
            if (end < 0)
                end = b.Length;
            string s = Encoding.ASCII.GetString(b, at, end - at);
            at = Math.Min(b.Length, end + 1);
            return s;
        }

        public Dictionary<ushort, byte[]> Tlvs()
        {
            Dictionary<ushort, byte[]> tlvs = new Dictionary<ushort, byte[]>();
            while (at + 4 <= b.Length)
            {
                ushort tag = (ushort)(Byte() << 8 | Byte());
                tlvs[tag] = Bytes(Byte() << 8 | Byte());
            }
            return tlvs;
        }
    }

    /// <summary>The big-endian integers and full reads of the PDU framing.</summary>
    internal static class PduBytes
    {
        /// <summary>A whole PDU: the 16-byte header (length, command, status, sequence) and the body.</summary>
        public static byte[] Frame(uint commandId, uint status, uint seq, byte[] body)
        {
            byte[] pdu = new byte[16 + body.Length];
            PutUInt(pdu, 0, (uint)pdu.Length);
            PutUInt(pdu, 4, commandId);
            PutUInt(pdu, 8, status);
            PutUInt(pdu, 12, seq);
            Array.Copy(body, 0, pdu, 16, body.Length);
            return pdu;
        }

    public static bool ReadFull(Stream stream, byte[] buffer, int count)
    {
        for (int done = 0, n; done < count; done += n)
            if ((n = stream.Read(buffer, done, count - done)) <= 0)
                return false;
        return true;
    }

    public static void PutUInt(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24);
        b[at + 1] = (byte)(v >> 16);
        b[at + 2] = (byte)(v >> 8);
        b[at + 3] = (byte)v;
    }

    public static uint GetUInt(byte[] b, int at)
    {
        return (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
    }
    }
}
