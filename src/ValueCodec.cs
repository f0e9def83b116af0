/*
 * Converts between the text typed into tag fields and an element's raw value bytes. Encode turns
 * text into bytes, splitting backslash-separated numbers into fixed-width binary in the file's
 * byte order. Display goes the other way for showing a value, using backslashes again, so a shown
 * numeric value can be typed back in the same form. Large or non-printable values are shown as
 * placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DicomTagTool
{
    /// <summary>把"字符串形式的输入值"与"元素原始字节"互相转换</summary>
    static class ValueCodec
    {
        static readonly HashSet<string> NumericVRs = new HashSet<string>(StringComparer.Ordinal)
        { "US", "SS", "UL", "SL", "FL", "FD", "AT", "UV", "SV", "OL", "OV" };

        /// <summary>
        /// VRs padded with 0x00 rather than a space when their byte length is odd.
        /// </summary>
        static readonly HashSet<string> NullPadVRs = new HashSet<string>(StringComparer.Ordinal)
        { "UI", "OB", "OW", "UN", "OD", "OF", "OL", "OV" };

        /// <summary>输入字符串→要写入文件的字节。数值多值元素用反斜杠分隔。</summary>
        public static byte[] Encode(string vr, string value, Encoding enc, bool bigEndian)
        {
            // Null is treated as empty, so it encodes to zero bytes.
            if (value == null) value = "";
            if (vr == "SQ")
                throw new InvalidOperationException("序列(SQ)标签不能直接赋字符串值");

            if (NumericVRs.Contains(vr))
                return EncodeNumeric(vr, value, bigEndian);

            // 字符串类：按编码转字节，奇数长度补齐
            byte[] b = enc.GetBytes(value);
            // Example: UI "1.2.3" is 5 bytes and becomes 6 with a trailing 0x00; LO "ABC" gets a
            // trailing space instead.
            if ((b.Length & 1) == 1)
            {
                byte[] padded = new byte[b.Length + 1];
                Buffer.BlockCopy(b, 0, padded, 0, b.Length);
                padded[b.Length] = NullPadVRs.Contains(vr) ? (byte)0x00 : (byte)0x20;
                b = padded;
            }
            return b;
        }

        static byte[] EncodeNumeric(string vr, string value, bool bigEndian)
        {
            var ms = new MemoryStream();
            // An empty string gives zero values and an empty byte array; "1\2" gives two values.
            string[] parts = value.Length == 0 ? new string[0] : value.Split('\\');
            foreach (string raw in parts)
            {
                // Spaces around each value are removed, so "1 \ 2" parses like "1\2".
                string s = raw.Trim();
                switch (vr)
                {
                    // Example: US "1\2" little-endian becomes 01 00 02 00.
                    case "US": Put(ms, BitConverter.GetBytes(ParseU16(s, vr)), bigEndian); break;
                    case "SS": Put(ms, BitConverter.GetBytes(ParseI16(s, vr)), bigEndian); break;
                    case "UL": case "OL": Put(ms, BitConverter.GetBytes(ParseU32(s, vr)), bigEndian); break;
                    case "SL": Put(ms, BitConverter.GetBytes(ParseI32(s, vr)), bigEndian); break;
                    case "FL": Put(ms, BitConverter.GetBytes(ParseF32(s, vr)), bigEndian); break;
                    case "FD": Put(ms, BitConverter.GetBytes(ParseF64(s, vr)), bigEndian); break;
                    case "UV": case "OV": Put(ms, BitConverter.GetBytes(ParseU64(s, vr)), bigEndian); break;
                    case "SV": Put(ms, BitConverter.GetBytes(ParseI64(s, vr)), bigEndian); break;
                    // An AT value is a tag number, written as group then element, each in the
                    // file's byte order.
                    case "AT":
                        { uint t; if (!Util.TryParseTag(s, out t)) throw new InvalidOperationException("AT 类型的值应为标签号，例如 (0010,0010)");
                          Put(ms, BitConverter.GetBytes(Util.Group(t)), bigEndian);
                          Put(ms, BitConverter.GetBytes(Util.Element(t)), bigEndian); break; }
                    default: throw new InvalidOperationException("不支持的 VR: " + vr);
                }
            }
            return ms.ToArray();
        }

        /// <summary>按元素宽度指定字节序写入</summary>
        static void Put(MemoryStream ms, byte[] le, bool bigEndian)
        {
            // Reverses the bytes of one value in place, so each value is reversed separately.
            if (bigEndian) Array.Reverse(le);
            ms.Write(le, 0, le.Length);
        }

        static InvalidOperationException Bad(string s, string vr) =>
            new InvalidOperationException("值 \"" + s + "\" 不是合法的 " + vr + " 类型数字");

        static ushort ParseU16(string s, string vr) { ushort v; if (!ushort.TryParse(s, out v)) throw Bad(s, vr); return v; }
        static short ParseI16(string s, string vr) { short v; if (!short.TryParse(s, out v)) throw Bad(s, vr); return v; }
        static uint ParseU32(string s, string vr) { uint v; if (!uint.TryParse(s, out v)) throw Bad(s, vr); return v; }
        static int ParseI32(string s, string vr) { int v; if (!int.TryParse(s, out v)) throw Bad(s, vr); return v; }
        static ulong ParseU64(string s, string vr) { ulong v; if (!ulong.TryParse(s, out v)) throw Bad(s, vr); return v; }
        static long ParseI64(string s, string vr) { long v; if (!long.TryParse(s, out v)) throw Bad(s, vr); return v; }
        /// <summary>
        /// Float parsing uses the invariant culture, so "1.5" and "1e3" are read the same on any
        /// machine locale.
        /// </summary>
        static float ParseF32(string s, string vr) { float v; if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw Bad(s, vr); return v; }
        static double ParseF64(string s, string vr) { double v; if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) throw Bad(s, vr); return v; }

        /// <summary>把元素内容转成"表格里该显示的字符串"</summary>
        public static string Display(DicomElement el, Encoding enc, bool bigEndian)
        {
            // Sequences and pixel fragments are summarised by item count or byte length before
            // their bytes are looked at.
            if (el == null) return "";
            if (el.IsSequence) return "<序列，" + el.Items.Count + " 个条目>";
            if (el.Encapsulated != null) return "<封装像素数据，" + el.Encapsulated.Length + " 字节>";
            if (el.Value == null || el.Value.Length == 0) return "";

            string vr = el.VR;
            if (NumericVRs.Contains(vr))
                return DisplayNumeric(el, bigEndian);

            // 其余按文本显示；过长的视为二进制
            if (vr == "OB" || vr == "OW" || vr == "UN" || vr == "OD" || vr == "OF")
            {
                // Binary VRs longer than 64 bytes, or holding control bytes 1–31 or 127, are shown
                // as a byte count instead of text.
                if (el.Value.Length > 64)
                    return "<二进制数据，" + el.Value.Length + " 字节>";
                // 含不可打印字符则按二进制处理
                if (!el.Value.All(b => b == 0 || b == 32 || (b >= 33 && b != 127)))
                    return "<二进制数据，" + el.Value.Length + " 字节>";
            }
            string s;
            // A decoding exception falls back to showing the byte count.
            try { s = enc.GetString(el.Value); } catch { return "<" + el.Value.Length + " 字节>"; }
            return Util.TrimValue(s);
        }

        static string DisplayNumeric(DicomElement el, bool bigEndian)
        {
            byte[] v = el.Value;
            int width;
            switch (el.VR)
            {
                case "US": case "SS": width = 2; break;
                case "UL": case "SL": case "FL": case "OL": case "AT": width = 4; break;
                case "FD": case "UV": case "SV": case "OV": width = 8; break;
                default: width = 1; break;
            }
            // Values shorter than one item are shown as a byte count.
            if (width == 1 || v.Length < width) return "<" + v.Length + " 字节>";
            int count = v.Length / width;
            // More than 16 values are shown only as a count; trailing bytes beyond count×width are
            // ignored.
            if (count > 16) return "<" + count + " 个数值>";
            var parts = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                byte[] one = new byte[width];
                Buffer.BlockCopy(v, i * width, one, 0, width);
                // Reversing the copy turns a big-endian value into the order BitConverter reads.
                if (bigEndian) Array.Reverse(one);
                switch (el.VR)
                {
                    case "US": parts.Add(BitConverter.ToUInt16(one, 0).ToString(CultureInfo.InvariantCulture)); break;
                    case "SS": parts.Add(BitConverter.ToInt16(one, 0).ToString(CultureInfo.InvariantCulture)); break;
                    case "UL": case "OL": parts.Add(BitConverter.ToUInt32(one, 0).ToString(CultureInfo.InvariantCulture)); break;
                    case "SL": parts.Add(BitConverter.ToInt32(one, 0).ToString(CultureInfo.InvariantCulture)); break;
                    case "FL": parts.Add(BitConverter.ToSingle(one, 0).ToString("G7", CultureInfo.InvariantCulture)); break;
                    case "FD": parts.Add(BitConverter.ToDouble(one, 0).ToString("G15", CultureInfo.InvariantCulture)); break;
                    case "UV": case "OV": parts.Add(BitConverter.ToUInt64(one, 0).ToString(CultureInfo.InvariantCulture)); break;
                    case "SV": parts.Add(BitConverter.ToInt64(one, 0).ToString(CultureInfo.InvariantCulture)); break;
                    // AT is decoded from raw bytes, group then element, e.g. little-endian 10 00
                    // 10 00 becomes tag 00100010.
                    case "AT":
                        {
                            byte[] two = new byte[4];
                            Buffer.BlockCopy(v, i * 4, two, 0, 4);
                            if (bigEndian)
                            {
                                ushort group = (ushort)((two[0] << 8) | two[1]);
                                ushort element = (ushort)((two[2] << 8) | two[3]);
                                parts.Add(Util.TagToString((uint)group << 16 | element));
                            }
                            else
                            {
                                ushort group = (ushort)(two[0] | (two[1] << 8));
                                ushort element = (ushort)(two[2] | (two[3] << 8));
                                parts.Add(Util.TagToString((uint)group << 16 | element));
                            }
                        }
                        break;
                }
            }
            // Joined with backslashes, the separator EncodeNumeric splits on.
            return string.Join("\\", parts);
        }
    }
}
