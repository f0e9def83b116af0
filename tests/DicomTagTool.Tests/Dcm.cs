/*
 * Assembles DICOM byte streams by hand, so parsing and saving can be checked against bytes the
 * tool's own writer never produced. Small helpers give raw little- or big-endian integers. El
 * frames one element in a chosen transfer syntax, and Mark and Undefined frame sequences and
 * encapsulated data. File wraps the elements with a preamble, the magic word and a two-element
 * meta group, and deflates the body for the deflated syntax. The remaining helpers create temp
 * folders, write files, and read a tag back as display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace DicomTagTool.Tests
{
    /// <summary>按 DICOM 标准逐字节拼出测试文件，不经过被测的写入器</summary>
    static class Dcm
    {
        public const string ImplicitLE = "1.2.840.10008.1.2";
        public const string ExplicitLE = "1.2.840.10008.1.2.1";
        public const string DeflatedLE = "1.2.840.10008.1.2.1.99";
        public const string ExplicitBE = "1.2.840.10008.1.2.2";

        /// <summary>
        /// These VRs use two reserved bytes plus a 32-bit length in the explicit header, instead of
        /// a 16-bit length.
        /// </summary>
        static readonly string[] LongForm = { "OB", "OW", "OF", "OD", "SQ", "UT", "UN" };

        public static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        public static byte[] U16(uint v, bool big = false)
        {
            // Example: 512 is 0x0200, which gives 00 02 in little endian and 02 00 in big endian.
            return big ? new[] { (byte)(v >> 8), (byte)v } : new[] { (byte)v, (byte)(v >> 8) };
        }

        public static byte[] U32(uint v, bool big = false)
        {
            return big ? new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }
                       : new[] { (byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24) };
        }

        /// <summary>文本值，奇数长度补齐（UI 补 0，其余补空格）</summary>
        public static byte[] Text(string vr, string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            // Example: "ABC" becomes "ABC " (4 bytes), while an odd-length UI value gets a
            // trailing zero byte instead.
            return b.Length % 2 == 0 ? b : Cat(b, new[] { vr == "UI" ? (byte)0 : (byte)' ' });
        }

        /// <summary>按传输语法编码一个元素（隐式小端 / 显式小端 / 显式大端）</summary>
        public static byte[] El(string ts, uint tag, string vr, byte[] value)
        {
            bool big = ts == ExplicitBE;
            // The group comes first, then the element, each 16 bits in the syntax's byte order;
            // tag 0x00100010 becomes 10 00 10 00 in little endian.
            byte[] head = Cat(U16(tag >> 16, big), U16(tag & 0xFFFF, big));
            // Implicit VR writes no VR at all, only a 32-bit length.
            if (ts == ImplicitLE) return Cat(head, U32((uint)value.Length), value);
            // new byte[2] supplies the two reserved zero bytes that come before the 32-bit length.
            byte[] len = LongForm.Contains(vr) ? Cat(new byte[2], U32((uint)value.Length, big)) : U16((uint)value.Length, big);
            return Cat(head, Encoding.ASCII.GetBytes(vr), len, value);
        }

        /// <summary>显式小端文本元素</summary>
        public static byte[] E(uint tag, string vr, string s) { return El(ExplicitLE, tag, vr, Text(vr, s)); }

        /// <summary>显式小端未定长元素头（序列或封装像素数据）</summary>
        public static byte[] Undefined(uint tag, string vr) { return Cat(U16(tag >> 16), U16(tag & 0xFFFF), Encoding.ASCII.GetBytes(vr), new byte[2], U32(0xFFFFFFFF)); }

        /// <summary>条目 / 条目结束 / 序列结束标记</summary>
        public static byte[] Mark(uint tag, uint length) { return Cat(U16(tag >> 16), U16(tag & 0xFFFF), U32(length)); }

        /// <summary>128 字节前导 + DICM + 元信息组（显式小端）+ 数据集；压缩语法时数据集整体 deflate</summary>
        public static byte[] File(string ts, params byte[][] elements)
        {
            byte[] body = Cat(elements);
            // Only the body is deflated; the meta group stays uncompressed in front of it.
            if (ts == DeflatedLE)
            {
                var ms = new MemoryStream();
                // leaveOpen keeps ms usable after the deflate stream is disposed, which writes the
                // final block; ToArray is read only after that.
                using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(body, 0, body.Length);
                body = ms.ToArray();
            }
            // The meta group is always explicit little endian through E, whatever ts is, and
            // carries only the instance UID and the transfer syntax UID.
            return Cat(new byte[128], Encoding.ASCII.GetBytes("DICM"),
                       E(Tg.MediaStorageSOPInstanceUID, "UI", "1.2.3.4"), E(Tg.TransferSyntaxUID, "UI", ts), body);
        }

        public static string NewDir()
        {
            // A folder named by a fresh GUID keeps each test's files apart; the caller deletes it.
            string d = Path.Combine(Path.GetTempPath(), "dtt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string dir, string name, byte[] bytes)
        {
            string p = Path.Combine(dir, name);
            // Creates any subfolder named inside name, such as sub for a path like sub/b.dcm.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            System.IO.File.WriteAllBytes(p, bytes);
            return p;
        }

        /// <summary>数据集里某标签的显示值；没有该标签返回 null</summary>
        public static string Value(DicomFile f, uint tag, DicomDataset ds = null)
        {
            DicomElement e = (ds ?? f.Dataset).Get(tag);
            // Byte order is applied only to the dataset: a lookup in f.Meta passes false, since
            // the meta group is read as little endian.
            return e == null ? null : ValueCodec.Display(e, f.TextEncoding, f.BigEndian && ds != f.Meta);
        }
    }
}
