// Stand-in for the smsce multipart encoder (not available here): splits a text that does not fit one
// short message into parts with a concatenation UDH, and joins received parts back together.
using System;
using System.Collections.Generic;
using System.Text;
using smscc;
using smsce.SMS;

namespace smsce.SMS
{
    public enum SplitMethodEnum
    {
        UDH_SAR  // concatenation information element (IEI 0x00) in the user data header
    }

    /// <summary>A message as the encoder hands it out: the text and its UDH as hex (including the UDHL octet).</summary>
    public class EncodedMessage
    {
        public string Content { get; set; }
        public string UDH { get; set; }
    }

    /// <summary>A received message that is complete by itself.</summary>
    public class NoDecodingNeededMessage : EncodedMessage
    {
    }

    /// <summary>A message split into parts (sending), or the parts of one joined again (receiving).</summary>
    public class MultipartMessage : EncodedMessage
    {
        public MessagePart[] Parts { get; set; }
    }

    public class MessagePart
    {
        public string Content { get; set; }
        public string UDH { get; set; }
        /// <summary>SMPP optional parameters (TLV tag and value) to send with the part.</summary>
        public Dictionary<ushort, byte[]> ExtendedParameters { get; set; }
    }
}

namespace smsce
{
    public class SMSCencoder
    {
        const ushort SarMsgRefNum = 0x020C, SarTotalSegments = 0x020E, SarSegmentSeqnum = 0x020F;

        byte reference = (byte)new Random().Next(256);
        readonly Dictionary<string, string[]> pending = new Dictionary<string, string[]>();

        /// <summary>
        /// Splits text into parts that each fit one short message (160 septets or 140 octets, less the UDH).
        /// udh is an optional header (hex, with its UDHL octet) that every part carries.
        /// </summary>
        public MultipartMessage EncodeMultipartMessage(SplitMethodEnum method, string text, string udh, EncodingEnum encoding)
        {
            text = text ?? "";
            byte[] userUdh = SmsText.FromHex(udh);
            int total = 0;
            for (int i = 0, n; i < text.Length; i += n)
                total += SmsText.Cost(text, i, encoding, out n);

            MultipartMessage message = new MultipartMessage { Content = text, UDH = SmsText.ToHex(userUdh, 0, userUdh.Length) };
            if (total <= Capacity(userUdh.Length, encoding))
            {
                message.Parts = new[] { new MessagePart { Content = text, UDH = message.UDH, ExtendedParameters = new Dictionary<ushort, byte[]>() } };
                return message;
            }

            // UDH of each part: UDHL, the caller's elements, then 00 03 <reference> <total> <sequence>.
            int userElements = Math.Max(0, userUdh.Length - 1);
            int capacity = Capacity(1 + userElements + 5, encoding);
            List<string> texts = new List<string>();
            int start = 0, used = 0;
            for (int i = 0, n; i < text.Length; i += n)
            {
                int cost = SmsText.Cost(text, i, encoding, out n);
                if (used + cost > capacity)
                {
                    texts.Add(text.Substring(start, i - start));
                    start = i;
                    used = 0;
                }
                used += cost;
            }
            texts.Add(text.Substring(start));

            reference++;
            message.Parts = new MessagePart[texts.Count];
            for (int p = 0; p < texts.Count; p++)
            {
                byte[] h = new byte[1 + userElements + 5];
                h[0] = (byte)(h.Length - 1);
                if (userElements > 0)
                    Array.Copy(userUdh, 1, h, 1, userElements);
                h[1 + userElements] = 0x00;
                h[2 + userElements] = 0x03;
                h[3 + userElements] = reference;
                h[4 + userElements] = (byte)texts.Count;
                h[5 + userElements] = (byte)(p + 1);
                message.Parts[p] = new MessagePart { Content = texts[p], UDH = SmsText.ToHex(h, 0, h.Length), ExtendedParameters = new Dictionary<ushort, byte[]>() };
            }
            return message;
        }

        /// <summary>
        /// Takes one received message. Gives back a NoDecodingNeededMessage when it is not a part,
        /// null while parts are missing, and the joined MultipartMessage once all parts are in.
        /// </summary>
        public EncodedMessage AddMessageToDecode(string content, string udh, EncodingEnum encoding, Dictionary<ushort, byte[]> extendedParameters)
        {
            byte[] h = SmsText.FromHex(udh);
            int reference = -1, total = 0, sequence = 0;
            List<byte> otherElements = new List<byte>();
            for (int i = 1; i + 1 < h.Length; i += 2 + h[i + 1])
            {
                int iei = h[i], len = h[i + 1];
                if (iei == 0x00 && len == 3)
                {
                    reference = h[i + 2]; total = h[i + 3]; sequence = h[i + 4];
                }
                else if (iei == 0x08 && len == 4)
                {
                    reference = h[i + 2] << 8 | h[i + 3]; total = h[i + 4]; sequence = h[i + 5];
                }
                else
                    for (int k = i; k < i + 2 + len && k < h.Length; k++)
                        otherElements.Add(h[k]);
            }
            byte[] v;
            if (reference < 0 && extendedParameters != null && extendedParameters.TryGetValue(SarMsgRefNum, out v) && v.Length == 2)
            {
                reference = v[0] << 8 | v[1];
                total = extendedParameters.TryGetValue(SarTotalSegments, out v) && v.Length == 1 ? v[0] : 0;
                sequence = extendedParameters.TryGetValue(SarSegmentSeqnum, out v) && v.Length == 1 ? v[0] : 0;
            }
            if (reference < 0 || total < 2 || sequence < 1 || sequence > total)
                return new NoDecodingNeededMessage { Content = content, UDH = udh };

            string key = reference + "/" + total + "/" + encoding;
            string[] parts;
            if (!pending.TryGetValue(key, out parts))
                pending[key] = parts = new string[total];
            parts[sequence - 1] = content ?? "";
            if (Array.IndexOf(parts, null) >= 0)
                return null;
            pending.Remove(key);

            string rest = "";
            if (otherElements.Count > 0)
            {
                otherElements.Insert(0, (byte)otherElements.Count);
                rest = SmsText.ToHex(otherElements.ToArray(), 0, otherElements.Count);
            }
            return new MultipartMessage { Content = string.Concat(parts), UDH = rest, Parts = Array.ConvertAll(parts, t => new MessagePart { Content = t }) };
        }

        static int Capacity(int udhLength, EncodingEnum encoding)
        {
            if (encoding == EncodingEnum.DataCoding_7Bit)
                return 160 - (udhLength * 8 + 6) / 7;
            return 140 - udhLength;
        }
    }
}
