/*
 * Static helpers for DICOM tags and values: splitting and formatting 32-bit tags, parsing tag
 * text, checking VR codes, generating UIDs, choosing an Encoding for a character-set value and
 * trimming padded values. The only shared state is the two read-only VR sets, so calls may come in
 * any order.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DicomTagTool
{
    internal static class Util
    {
        /// <summary>
        /// Lookups use ordinal comparison, so a lowercase VR such as "ob" never matches.
        /// </summary>
        private static readonly HashSet<string> LongFormVRs = new HashSet<string>(StringComparer.Ordinal) {
            "OB","OW","OF","OD","OL","OV","SQ","UT","UN","UC","UR","SV","UV"
        };
        private static readonly HashSet<string> TextVRs = new HashSet<string>(StringComparer.Ordinal) {
            "AE","AS","CS","DA","DS","DT","IS","LO","LT","PN","SH","ST","TM","UC","UI","UR","UT"
        };

        public static bool IsLongFormVR(string vr) { return LongFormVRs.Contains(vr); }
        public static bool IsTextVR(string vr) { return TextVRs.Contains(vr); }

        public static bool IsValidVR(string vr)
        {
            // Only the shape is checked: any two uppercase ASCII letters pass, even ones in
            // neither set.
            if (vr == null || vr.Length != 2) return false;
            return vr[0] >= 'A' && vr[0] <= 'Z' && vr[1] >= 'A' && vr[1] <= 'Z';
        }

        /// <summary>
        /// A tag keeps the group in its high 16 bits and the element in its low 16 bits, so
        /// 0x00100020 gives group 0x0010 and element 0x0020.
        /// </summary>
        public static ushort Group(uint tag) { return (ushort)(tag >> 16); }
        public static ushort Element(uint tag) { return (ushort)(tag & 0xFFFF); }
        /// <summary>
        /// Odd groups are private: 0x0009 is private, 0x0008 is not.
        /// </summary>
        public static bool IsPrivate(uint tag) { return (Group(tag) & 1) == 1; }
        public static bool IsOverlay(uint tag) { ushort g = Group(tag); return g >= 0x6000 && g <= 0x60FF; }
        public static bool IsCurve(uint tag) { ushort g = Group(tag); return g >= 0x5000 && g <= 0x50FF; }
        /// <summary>
        /// Always eight uppercase hex digits, e.g. 0x7FE00010 becomes "(7FE0,0010)".
        /// </summary>
        public static string TagToString(uint tag)
        {
            return "(" + Group(tag).ToString("X4", CultureInfo.InvariantCulture) + ","
                       + Element(tag).ToString("X4", CultureInfo.InvariantCulture) + ")";
        }

        public static bool TryParseTag(string text, out uint tag)
        {
            tag = 0;
            if (string.IsNullOrEmpty(text)) return false;
            text = Regex.Replace(text, "(?<![0-9A-Fa-f])0[xX]", "");    // 0x 前缀里的 0 不是标签的数字
            // Only hex digits are kept, with brackets, commas, spaces, dashes, underscores and
            // stray x allowed as separators; any other character rejects the text, so
            // "(0010,0020)" and "0x0010,0x0020" both give "00100020".
            StringBuilder sb = new StringBuilder(8);
            foreach (char c in text)
            {
                if (Uri.IsHexDigit(c)) sb.Append(c);
                else if (c != '(' && c != ')' && c != ',' && c != ' ' && c != '-'
                       && c != 'x' && c != 'X' && c != '_')
                    return false;
            }
            // Exactly eight digits are needed, so "(10,20)" fails instead of being zero-padded.
            if (sb.Length != 8) return false;
            return uint.TryParse(sb.ToString(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tag);
        }

        /// <summary>
        /// Appends to "2.25." the decimal form of the 16 GUID bytes read as one unsigned integer.
        /// </summary>
        public static string NewUid()
        {
            byte[] g = Guid.NewGuid().ToByteArray();
            // Digits are stored least significant first; a 128-bit value has at most 39 decimal
            // digits, so 40 slots are enough.
            int[] digits = new int[40];
            int len = 1;
            // Each byte multiplies the running value by 256 and adds itself, so earlier bytes
            // weigh more. Bytes 01 then 00: digits become [1], then 1*256 gives digit 6 carry 25,
            // then 5 and 2, read back as "256".
            for (int i = 0; i < 16; i++)
            {
                int carry = g[i];
                for (int j = 0; j < len; j++)
                {
                    int v = digits[j] * 256 + carry;
                    digits[j] = v % 10;
                    carry = v / 10;
                }
                while (carry > 0) { digits[len++] = carry % 10; carry /= 10; }
            }
            StringBuilder sb = new StringBuilder(45);
            sb.Append("2.25.");
            for (int i = len - 1; i >= 0; i--) sb.Append((char)('0' + digits[i]));
            return sb.ToString();
        }

        /// <summary>
        /// Backslash-separated terms are trimmed, uppercased and tried in order; the first
        /// recognised one decides, and empty or unknown terms are skipped.
        /// </summary>
        public static Encoding EncodingForCharset(string charset)
        {
            if (!string.IsNullOrEmpty(charset))
            {
                foreach (string part in charset.Split('\\'))
                {
                    string p = part.Trim().ToUpperInvariant();
                    if (p.Length == 0) continue;
                    switch (p)
                    {
                        case "ISO_IR 6":
                        case "ISO 2022 IR 6": return Encoding.ASCII;
                        case "ISO_IR 100":
                        case "ISO 2022 IR 100": return Encoding.GetEncoding(28591);
                        case "ISO_IR 101":
                        case "ISO 2022 IR 101": return Encoding.GetEncoding(28592);
                        case "ISO_IR 144":
                        case "ISO 2022 IR 144": return Encoding.GetEncoding(28595);
                        case "ISO_IR 192": return new UTF8Encoding(false);
                        case "GB18030": return SafeEncoding(54936);
                        case "GBK": return SafeEncoding(936);
                        case "ISO_IR 58":
                        case "ISO 2022 IR 58": return SafeEncoding(936);
                        case "ISO_IR 149":
                        case "ISO 2022 IR 149": return SafeEncoding(949);
                        case "ISO_IR 13":
                        case "ISO 2022 IR 13":
                        case "ISO 2022 IR 87": return SafeEncoding(932);
                    }
                }
            }
            // Null, empty or wholly unrecognised values fall back to code page 54936.
            return SafeEncoding(54936);
        }

        private static Encoding SafeEncoding(int codepage)
        {
            // If the requested code page cannot be obtained, code page 936 is returned.
            try { return Encoding.GetEncoding(codepage); } catch { return Encoding.GetEncoding(936); }
        }

        public static bool IsAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            foreach (char c in s) if (c > 127) return false;
            return true;
        }
        public static string TrimValue(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only trailing NUL and space padding is removed; leading characters stay, and null
            // gives "".
            return s.TrimEnd((char)0, ' ');
        }
    }
}
