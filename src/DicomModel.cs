/*
 * Reads a DICOM byte buffer into an editable tree of datasets, elements and sequence items, and
 * writes that tree back to bytes. DicomFile.Parse first finds the 128-byte preamble and DICM
 * marker, or sniffs the transfer syntax when there is no marker. It reads the file meta group with
 * a DicomReader set to explicit VR little endian, then derives ExplicitVR, BigEndian and Deflated
 * from the transfer syntax. It inflates the body if needed and reads the main dataset with a
 * second reader using those flags. Save recomputes group lengths, serializes the body with
 * DicomWriter using the same flags, and prepends the preamble, marker and meta group. Reader and
 * writer share no state, so the flags passed to each must match for a round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.IO.Compression;

namespace DicomTagTool
{
    /// <summary>解析异常：文件其实不是 DICOM，或数据损坏。</summary>
    internal class DicomParseException : Exception
    {
        /// <summary>
        /// Thrown when a length field runs past the buffer, when encapsulated data has no item
        /// structure, or when neither a DICM marker nor sniffing identifies the data.
        /// </summary>
        public DicomParseException(string msg) : base(msg) { }
    }

    // ---------------------------------------------------------------
    //  数据模型
    // ---------------------------------------------------------------

    internal class DicomItem
    {
        /// <summary>
        /// May be null; SerializeItems then writes the item with an empty body.
        /// </summary>
        public DicomDataset Dataset;
        /// <summary>该条目是否用 FFFF,FFFF 结束符收尾。</summary>
        public bool Undefined;
    }

    /// <summary>一个 DICOM 元素；若是序列(SQ)则 Items 非空。</summary>
    internal class DicomElement
    {
        /// <summary>
        /// Group in the high 16 bits and element in the low 16, so (0010,0010) is 0x00100010.
        /// </summary>
        public uint Tag;
        public string VR;
        public byte[] Value;                 // 非序列时的原始值字节
        public List<DicomItem> Items;        // 序列(SQ)的条目
        public bool Undefined;               // 该元素头的长度字段是否是 FFFFFFFF 未知长度
        /// <summary>
        /// Holds the bytes from the first fragment item up to, but not including, the sequence
        /// delimitation header; the writer appends that delimiter itself.
        /// </summary>
        public byte[] Encapsulated;          // 封装(压缩)像素数据：整段 Item 流原样保留，长度未知时也能改写

        public bool IsSequence { get { return Items != null; } }
        /// <summary>
        /// Prefers Value, then Encapsulated; a sequence reports 0 because only Items is set.
        /// </summary>
        public int ValueLength
        {
            get
            {
                if (Value != null) return Value.Length;
                return Encapsulated != null ? Encapsulated.Length : 0;
            }
        }
    }

    internal class DicomDataset
    {
        /// <summary>
        /// List order is write order; the reader appends in file order, and only InsertSorted looks
        /// at tag order.
        /// </summary>
        public List<DicomElement> Elements = new List<DicomElement>();

        /// <summary>
        /// Linear scan that returns the first match only, so with duplicate tags later copies are
        /// never found; nested sequence items are not searched.
        /// </summary>
        public DicomElement Get(uint tag)
        {
            for (var i = 0; i < Elements.Count; i++)
                if (Elements[i].Tag == tag) return Elements[i];
            return null;
        }
        public bool Contains(uint tag) { return Get(tag) != null; }

        /// <summary>
        /// Removes only the first top-level match and leaves nested items untouched.
        /// </summary>
        public bool Remove(uint tag)
        {
            for (var i = 0; i < Elements.Count; i++)
                if (Elements[i].Tag == tag) { Elements.RemoveAt(i); return true; }
            return false;
        }

        /// <summary>
        /// Inserts before the first element whose tag is not smaller, so a duplicate tag goes ahead
        /// of the existing one; e.g. with 0x00080016 and 0x00100010 present, 0x00080020 lands at
        /// index 1.
        /// </summary>
        public void InsertSorted(DicomElement el)
        {
            var i = 0;
            while (i < Elements.Count && Elements[i].Tag < el.Tag) i++;
            Elements.Insert(i, el);
        }

        public string GetString(uint tag, Encoding enc)
        {
            var e = Get(tag);
            // Missing, sequence (null Value) and zero-length elements all give an empty string
            // rather than null.
            if (e == null || e.Value == null || e.Value.Length == 0) return "";
            return Util.TrimValue(enc.GetString(e.Value));
        }

        /// <summary>遍历本数据集及全部嵌套序列的每个元素。</summary>
        public void Walk(Action<DicomDataset, DicomElement> action)
        {
            // Snapshot of this level only, so the action may add or remove elements here; nested
            // Items lists are enumerated live.
            var all = Elements.ToArray();
            foreach (var el in all)
            {
                action(this, el);
                if (el.Items != null)
                    foreach (var it in el.Items)
                        if (it.Dataset != null) it.Dataset.Walk(action);
            }
        }

        /// <summary>删除满足条件的所有元素（含序列条目内的）。</summary>
        public int RemoveWhere(Func<uint, bool> match)
        {
            var n = 0;
            // Runs backwards so RemoveAt never shifts an element that has not been visited yet.
            for (var i = Elements.Count - 1; i >= 0; i--)
            {
                var el = Elements[i];
                // A matching sequence is dropped whole; its nested elements are not visited or
                // counted.
                if (match(el.Tag)) { Elements.RemoveAt(i); n++; continue; }
                if (el.Items != null)
                    foreach (var it in el.Items)
                        if (it.Dataset != null) n += it.Dataset.RemoveWhere(match);
            }
            // Count covers top-level and nested removals.
            return n;
        }
    }

    // ---------------------------------------------------------------
    //  读取器
    // ---------------------------------------------------------------

    internal class DicomReader
    {
        private readonly byte[] _b;
        private readonly bool _explicit;
        private readonly bool _big;
        /// <summary>
        /// Single cursor shared by every read method; each read advances it, and the delimiter
        /// checks rewind it to a saved value.
        /// </summary>
        private int _pos;

        public DicomReader(byte[] buf, int pos, bool explicitVR, bool bigEndian)
        {
            _b = buf;
            _pos = pos;
            _explicit = explicitVR;
            _big = bigEndian;
        }

        public int Position { get { return _pos; } }

        /// <summary>
        /// Does no bounds check of its own; callers first make sure 8 bytes of header room remain
        /// before end.
        /// </summary>
        private ushort U16()
        {
            ushort v = _big ? (ushort)((_b[_pos] << 8) | _b[_pos + 1])
                            : (ushort)(_b[_pos] | (_b[_pos + 1] << 8));
            _pos += 2;
            return v;
        }
        private uint U32()
        {
            // For bytes 00 00 01 02, big endian gives 0x00000102 and little endian gives
            // 0x02010000.
            uint v = _big ? (uint)((_b[_pos] << 24) | (_b[_pos + 1] << 16) | (_b[_pos + 2] << 8) | _b[_pos + 3])
                          : (uint)(_b[_pos] | (_b[_pos + 1] << 8) | (_b[_pos + 2] << 16) | (_b[_pos + 3] << 24));
            _pos += 4;
            return v;
        }

        /// <summary>读文件元信息组：读到组号不再是 0002 为止。</summary>
        public DicomDataset ReadMetaGroup(int end)
        {
            var ds = new DicomDataset();
            // Eight bytes is the smallest element header: tag, then VR with a 16-bit length or a
            // 32-bit length.
            while (_pos + 8 <= end)
            {
                // Peeks the group without moving _pos, so the first non-0002 element is left for
                // ReadDataset.
                var group = _big ? (ushort)((_b[_pos] << 8) | _b[_pos + 1]) : (ushort)(_b[_pos] | (_b[_pos + 1] << 8));
                if (group != 0x0002) break;
                var el = ReadElement(end);
                if (el == null) break;
                ds.Elements.Add(el);
            }
            return ds;
        }

        /// <summary>读一个数据集（直到 end 或读到 FFFE,E00D 项结束符）。</summary>
        public DicomDataset ReadDataset(int end)
        {
            var ds = new DicomDataset();
            while (_pos + 8 <= end)
            {
                // The tag is read only to spot delimiters; for an ordinary element _pos is rewound
                // so ReadElement reads the full header.
                var save = _pos;
                ushort g = U16(), el = U16();
                var tag = ((uint)g << 16) | el;
                // Consumes the 4-byte length too, leaving _pos after the delimiter so ReadItems
                // can go on with the next item.
                if (tag == Tg.ItemDelimitation) { U32(); return ds; }       // 项结束
                if (tag == Tg.SequenceDelimitation) { U32(); return ds; }   // 序列分隔
                _pos = save;
                var e = ReadElement(end);
                if (e == null) break;
                ds.Elements.Add(e);
            }
            return ds;
        }

        private DicomElement ReadElement(int end)
        {
            // Returns null instead of throwing when fewer than 8 bytes remain; callers treat that
            // as the end of the dataset.
            if (_pos + 8 > end) return null;
            ushort group = U16(), elem = U16();
            var tag = ((uint)group << 16) | elem;

            string vr;
            uint length;

            // Item and delimiter tags carry no VR in any syntax and always use a 32-bit length.
            if (Util.Group(tag) == 0xFFFE)
            {
                vr = "UN"; length = U32();          // 项标记的长度字段恒为 4 字节
            }
            else if (_explicit)
            {
                if (_pos + 2 > end) return null;
                // Peeks the two bytes and consumes them only if they form a valid VR.
                vr = Encoding.ASCII.GetString(_b, _pos, 2);
                if (Util.IsValidVR(vr))
                {
                    _pos += 2;
                    // Long-form VRs have 2 reserved bytes and a 32-bit length; the others have a
                    // 16-bit length right after the VR.
                    if (Util.IsLongFormVR(vr))
                    {
                        if (_pos + 6 > end) return null;
                        _pos += 2;                  // 保留字
                        length = U32();
                    }
                    else
                    {
                        if (_pos + 2 > end) return null;
                        length = U16();
                    }
                }
                else
                {
                    // The two bytes were not a VR, so they are read again as the start of a 32-bit
                    // implicit length and the VR comes from the dictionary.
                    vr = DicomDict.VRFor(tag);      // 写入工具造出的隐式数据：回退
                    length = U32();
                }
            }
            else
            {
                length = U32();
                vr = DicomDict.VRFor(tag);
            }

            var el = new DicomElement { Tag = tag, VR = vr };

            // Undefined length: SQ or UN is parsed as a sequence and relabelled SQ; any other VR
            // is treated as an encapsulated fragment stream.
            if (length == 0xFFFFFFFF)
            {
                if (vr == "SQ" || vr == "UN")       // UN 里带未知长度按序列读
                {
                    el.VR = "SQ";
                    el.Undefined = true;
                    el.Items = ReadItems(end, -1);
                }
                else
                {
                    el.Undefined = true;
                    el.Encapsulated = ReadEncapsulated(end);
                }
                // Returns before the length check, which has no meaning for FFFFFFFF; the helpers
                // stop at a delimiter or at end.
                return el;
            }

            // Protects the copy below; e.g. a length of 500 with 200 bytes left before end throws.
            if (length > end - _pos)
                throw new DicomParseException("元素 " + Util.TagToString(tag) + " 长度越界（" + length + " 字节）");

            if (vr == "SQ")
            {
                // With length 100 at _pos 500, stop is 600; items are parsed within 500..600 and
                // _pos is then forced to 600 even if parsing stopped early.
                var stop = _pos + (int)length;
                el.Items = ReadItems(stop, stop);
                _pos = stop;                        // 精确按带长度序列跳过，容错截断的序列
            }
            else
            {
                el.Value = new byte[length];
                Buffer.BlockCopy(_b, _pos, el.Value, 0, (int)length);
                _pos += (int)length;
            }
            return el;
        }

        /// <summary>读序列条目。fixedEnd &gt;= 0 表示该序列长度已知。</summary>
        private List<DicomItem> ReadItems(int end, int fixedEnd)
        {
            var items = new List<DicomItem>();
            // fixedEnd is -1 for an undefined-length sequence, which then runs until a delimiter
            // or the enclosing end.
            var stop = fixedEnd >= 0 ? fixedEnd : end;
            while (_pos + 8 <= stop)
            {
                var save = _pos;
                ushort g = U16(), el = U16();
                var tag = ((uint)g << 16) | el;
                var len = U32();

                // The delimiter header, length included, is consumed, so the caller resumes after
                // it.
                if (tag == Tg.SequenceDelimitation) break;          // 序列分隔
                // Rewinds so the caller reads this header again as an ordinary element.
                if (tag != Tg.Item) { _pos = save; break; }         // 容错：不是条目

                var item = new DicomItem();
                if (len == 0xFFFFFFFF)
                {
                    item.Undefined = true;
                    // ReadDataset stops on the FFFE,E00D item delimiter and consumes it.
                    item.Dataset = ReadDataset(stop);               // 读到 FFFE,E00D
                }
                else
                {
                    if (len > stop - _pos) throw new DicomParseException("序列条目长度越界");
                    var istop = _pos + (int)len;
                    // The item's dataset cannot read past istop, and _pos is then set to istop
                    // even if parsing stopped early.
                    item.Dataset = ReadDataset(istop);
                    _pos = istop;                                   // 容错：精确按条目长度跳过
                }
                items.Add(item);
            }
            return items;
        }

        /// <summary>读封装(压缩)像素数据：一连串 FFFE,E000 Item 直到序列分隔符，整段原样保留。</summary>
        private byte[] ReadEncapsulated(int end)
        {
            // Start of the first fragment item; everything from here up to the delimiter is kept
            // unparsed.
            var begin = _pos;
            while (_pos + 8 <= end)
            {
                var save = _pos;
                ushort g = U16(), el = U16();
                var tag = ((uint)g << 16) | el;
                var len = U32();
                if (tag == Tg.SequenceDelimitation)
                {
                    // save points at the delimiter header, so raw excludes it while _pos is
                    // already past its 8 bytes.
                    var raw = new byte[save - begin];
                    Buffer.BlockCopy(_b, begin, raw, 0, raw.Length);
                    return raw;
                }
                if (tag != Tg.Item) throw new DicomParseException("封装像素数据结构异常");
                // Every fragment must have a defined length that fits before end.
                if (len == 0xFFFFFFFF || len > end - _pos)
                    throw new DicomParseException("封装像素数据分片长度异常");
                _pos += (int)len;                                   // 精确按 Item 长度跳过（容错截断）
            }
            // 没遇到分隔符就读到块尾：把剩余内容整段当作封装数据
            var tail = new byte[end - begin];
            Buffer.BlockCopy(_b, begin, tail, 0, tail.Length);
            _pos = end;
            return tail;
        }
    }

    // ---------------------------------------------------------------
    //  写入器
    // ---------------------------------------------------------------

    internal class DicomWriter
    {
        private readonly MemoryStream _ms;
        private readonly bool _explicit;
        private readonly bool _big;

        public DicomWriter(bool explicitVR, bool bigEndian)
        {
            // Starts with 64 KiB of capacity; the stream grows as needed.
            _ms = new MemoryStream(64 * 1024);
            _explicit = explicitVR;
            _big = bigEndian;
        }

        public byte[] ToArray() { return _ms.ToArray(); }
        public long Length { get { return _ms.Length; } }

        /// <summary>
        /// Byte order follows the flag given at construction, matching how DicomReader reads.
        /// </summary>
        private void U16(ushort v)
        {
            if (_big) { _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
            else      { _ms.WriteByte((byte)v); _ms.WriteByte((byte)(v >> 8)); }
        }
        private void U32(uint v)
        {
            if (_big) { _ms.WriteByte((byte)(v >> 24)); _ms.WriteByte((byte)(v >> 16)); _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)v); }
            else      { _ms.WriteByte((byte)v); _ms.WriteByte((byte)(v >> 8)); _ms.WriteByte((byte)(v >> 16)); _ms.WriteByte((byte)(v >> 24)); }
        }
        /// <summary>
        /// Null or empty arrays write nothing.
        /// </summary>
        private void Raw(byte[] b) { if (b != null && b.Length > 0) _ms.Write(b, 0, b.Length); }

        private void VR(string vr)
        {
            // Any VR string the validator rejects is written as "UN".
            var v = Util.IsValidVR(vr) ? vr : "UN";
            _ms.WriteByte((byte)v[0]);
            _ms.WriteByte((byte)v[1]);
        }

        public void WriteDataset(DicomDataset ds)
        {
            foreach (var el in ds.Elements) WriteElement(el);
        }

        /// <summary>
        /// The tag is always written as group then element, each in the chosen byte order.
        /// </summary>
        public void WriteElement(DicomElement el)
        {
            U16(Util.Group(el.Tag));
            U16(Util.Element(el.Tag));

            // Item and delimiter tags get tag, 4-byte length and raw Value, with no VR in any
            // syntax.
            if (Util.Group(el.Tag) == 0xFFFE)
            {
                var v = el.Value ?? new byte[0];
                U32((uint)v.Length);
                Raw(v);
                return;
            }

            if (el.IsSequence)
            {
                // Items are serialized into a separate buffer first so a defined length is known
                // before the header is written.
                var body = SerializeItems(el.Items, _explicit, _big);
                if (_explicit)
                {
                    VR("SQ");
                    U16(0);
                    // A 40-byte body gives length 40; an undefined sequence writes FFFFFFFF and
                    // then closes with FFFE,E0DD and a zero length after the body.
                    U32(el.Undefined ? 0xFFFFFFFF : (uint)body.Length);
                }
                else
                {
                    U32(el.Undefined ? 0xFFFFFFFF : (uint)body.Length);
                }
                Raw(body);
                if (el.Undefined)
                {
                    U16(0xFFFE); U16(0xE0DD); U32(0);
                }
                return;
            }

            // Used only when both Undefined and Encapsulated are set; otherwise Value is written.
            if (el.Undefined && el.Encapsulated != null)
            {
                // 封装(压缩)像素数据以未定长写出：长度改动也能落盘
                if (_explicit)
                {
                    // Keeps the element's own VR; implicit VR writes none and goes straight to the
                    // length.
                    VR(el.VR);              // 沿用 OB/OW/OD/OF...
                    U16(0);
                }
                U32(0xFFFFFFFF);
                Raw(el.Encapsulated);
                U16(0xFFFE); U16(0xE0DD); U32(0);
                return;
            }

            // A null Value is written as a zero-length element.
            var val = el.Value ?? new byte[0];
            if (_explicit)
            {
                VR(el.VR);
                // Long-form VRs take 2 reserved bytes and a 32-bit length; others take a 16-bit
                // length.
                if (Util.IsLongFormVR(el.VR))
                {
                    U16(0);
                    U32((uint)val.Length);
                }
                else
                {
                    U16((ushort)val.Length);
                }
            }
            else
            {
                // Implicit VR always writes a 32-bit length and no VR.
                U32((uint)val.Length);
            }
            Raw(val);
        }

        /// <summary>
        /// Each static helper uses a fresh writer, so its output is just that one piece;
        /// FixGroupLengths and Save use SerializeElement to measure sizes.
        /// </summary>
        public static byte[] SerializeDataset(DicomDataset ds, bool explicitVR, bool bigEndian)
        {
            var w = new DicomWriter(explicitVR, bigEndian);
            w.WriteDataset(ds);
            return w.ToArray();
        }

        public static byte[] SerializeElement(DicomElement el, bool explicitVR, bool bigEndian)
        {
            var w = new DicomWriter(explicitVR, bigEndian);
            w.WriteElement(el);
            return w.ToArray();
        }

        /// <summary>
        /// A separate writer is used so the enclosing sequence can measure the items before writing
        /// its own header.
        /// </summary>
        private static byte[] SerializeItems(List<DicomItem> items, bool explicitVR, bool bigEndian)
        {
            var w = new DicomWriter(explicitVR, bigEndian);
            foreach (var it in items)
            {
                w.U16(0xFFFE); w.U16(0xE000);
                // A null dataset gives an empty item body.
                var body = it.Dataset != null ? SerializeDataset(it.Dataset, explicitVR, bigEndian) : new byte[0];
                // A defined item gets its body length; an undefined item gets FFFFFFFF and is
                // closed by FFFE,E00D with a zero length.
                w.U32(it.Undefined ? 0xFFFFFFFF : (uint)body.Length);
                w.Raw(body);
                if (it.Undefined)
                {
                    w.U16(0xFFFE); w.U16(0xE00D); w.U32(0);     // 项结束
                }
            }
            return w.ToArray();
        }

        /// <summary>按当前数据填充各组长度元素（gggg,0000 CommandGroupLength / GroupLength）。</summary>
        public static void FixGroupLengths(DicomDataset ds, bool explicitVR, bool bigEndian)
        {
            // 先递归处理所有序列里的嵌套数据集
            for (var i = 0; i < ds.Elements.Count; i++)
            {
                // Nested datasets are fixed first so their group lengths are final before outer
                // elements are measured; outer sizes include the sequences.
                var el = ds.Elements[i];
                if (el.Items == null) continue;
                foreach (var it in el.Items)
                    if (it.Dataset != null) FixGroupLengths(it.Dataset, explicitVR, bigEndian);
            }

            // Element number 0000 marks a group length; the snapshot keeps the loop independent of
            // the list it reads.
            foreach (var glen in ds.Elements.Where(x => Util.Element(x.Tag) == 0).ToArray())
            {
                var group = Util.Group(glen.Tag);
                // Sum of the full serialized size, headers included, of every other element in the
                // same group at this level; e.g. two group 0008 elements of 10 and 18 bytes give
                // 28.
                uint total = 0;
                foreach (var other in ds.Elements)
                    if (Util.Group(other.Tag) == group && !ReferenceEquals(other, glen))
                        total += (uint)SerializeElement(other, explicitVR, bigEndian).Length;
                // The element is rewritten as a plain UL value, discarding any items or
                // encapsulated data it had.
                glen.VR = "UL";
                glen.Value = LittleOrBig(total, bigEndian);
                glen.Undefined = false;
                glen.Items = null;
                glen.Encapsulated = null;
            }
        }

        /// <summary>
        /// Same byte order as DicomWriter.U32, but into an array for use as an element Value.
        /// </summary>
        private static byte[] LittleOrBig(uint v, bool big)
        {
            var b = new byte[4];
            if (big)
            {
                b[0] = (byte)(v >> 24); b[1] = (byte)(v >> 16); b[2] = (byte)(v >> 8); b[3] = (byte)v;
            }
            else
            {
                b[0] = (byte)v; b[1] = (byte)(v >> 8); b[2] = (byte)(v >> 16); b[3] = (byte)(v >> 24);
            }
            return b;
        }
    }

    // ---------------------------------------------------------------
    //  DICOM 文件（含 128 字节前导 + "DICM" + 文件元信息组）
    // ---------------------------------------------------------------

    internal class DicomFile
    {
        /// <summary>
        /// Copied from the first 128 bytes only when DICM sits at offset 128.
        /// </summary>
        public byte[] Preamble;          // 128 字节，可能为 null
        public bool HasPreamble;
        /// <summary>
        /// Left null when no DICM marker was found; Save then writes the body alone, with no
        /// preamble or marker.
        /// </summary>
        public DicomDataset Meta;        // (0002,0000) 起的文件元信息；可能为 null
        public DicomDataset Dataset;     // 主数据集

        /// <summary>当前传输语法。</summary>
        public string TransferSyntax = TS.ExplicitVRLittleEndian;
        /// <summary>
        /// BigEndian, ExplicitVR and Deflated are set by ApplyTransferSyntax during Parse and
        /// decide how Save encodes the body.
        /// </summary>
        public bool BigEndian;
        public bool ExplicitVR = true;
        public bool Deflated;

        /// <summary>
        /// Cached encoding; null means it must be worked out again.
        /// </summary>
        private Encoding _enc;

        /// <summary>按 (0008,0005) 选定的文本编码。</summary>
        public Encoding TextEncoding
        {
            get
            {
                if (_enc == null)
                {
                    // Read from (0008,0005) as ASCII, with an empty string when there is no
                    // dataset; the result is cached, so call ResetEncoding after that tag changes.
                    var raw = Dataset != null ? Dataset.GetString(Tg.SpecificCharacterSet, Encoding.ASCII) : "";
                    _enc = Util.EncodingForCharset(raw);
                }
                return _enc;
            }
        }

        public void ResetEncoding() { _enc = null; }

        // ---------------- 嗅探判断 ----------------

        /// <summary>粗判一个文件是否像 DICOM（只看文件头）。</summary>
        public static bool LooksLikeDicom(string path)
        {
            // Any I/O error, such as a locked or missing file, gives false rather than an
            // exception.
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096))
                {
                    // Files under 32 bytes are rejected without reading.
                    if (fs.Length < 32) return false;
                    // Up to 160 bytes covers preamble, marker and the first element header.
                    var head = new byte[Math.Min(160, fs.Length)];
                    var n = fs.Read(head, 0, head.Length);
                    if (n < 8) return false;
                    // 标准头：128 字节前导 + DICM
                    if (n >= 132 && head[128] == 'D' && head[129] == 'I' && head[130] == 'C' && head[131] == 'M')
                        return true;
                    // 无前导实现：直接 DICM 开头
                    if (head[0] == 'D' && head[1] == 'I' && head[2] == 'C' && head[3] == 'M')
                        return true;
                    // 没有 DICM：尝试把第一个元素当数据集解一次
                    return SniffTransferSyntax(head, n) != null;
                }
            }
            catch { return false; }
        }

        /// <summary>无 DICM 前缀时的启发式嗅探；像则返回猜出的传输语法，否则 null。</summary>
        private static string SniffTransferSyntax(byte[] b, int len)
        {
            if (len < 8) return null;
            // The first two bytes are read in both byte orders; group 0002 or 0008 in either one
            // counts as a plausible start.
            ushort g = (ushort)(b[0] | (b[1] << 8));        // 小端读法
            ushort g2 = (ushort)((b[0] << 8) | b[1]);       // 大端读法
            var vr2 = Encoding.ASCII.GetString(b, 4, 2);
            bool groupLE = (g == 0x0002 || g == 0x0008);
            bool groupBE = (g2 == 0x0002 || g2 == 0x0008);
            // A plausible group followed by a valid VR at bytes 4..5 means explicit VR in that
            // byte order.
            if (groupLE && Util.IsValidVR(vr2)) return TS.ExplicitVRLittleEndian;
            if (groupBE && Util.IsValidVR(vr2)) return TS.ExplicitVRBigEndian;
            // Without a VR, bytes 4..7 are taken as a little-endian 32-bit length; at most
            // 0x100000 (1 MiB) is accepted as implicit little endian, and implicit big endian is
            // never returned.
            if (groupLE)
            {
                // 纯隐式：组号 + 合法 32 位长度
                var length = (uint)(b[4] | (b[5] << 8) | (b[6] << 16) | (b[7] << 24));
                if (length <= 0x100000) return TS.ImplicitVRLittleEndian;   // 头元素长度不可能 >1MB
            }
            return null;
        }

        // ---------------- 载入 ----------------

        public static DicomFile Load(string path)
        {
            // The whole file is read into memory; parsing works only on that array.
            return Parse(File.ReadAllBytes(path));
        }

        public static DicomFile Parse(byte[] all)
        {
            var f = new DicomFile();
            var pos = 0;

            // 1) 前导 + DICM
            var hasDicm = false;
            if (all.Length >= 132 && all[128] == 'D' && all[129] == 'I' && all[130] == 'C' && all[131] == 'M')
            {
                f.Preamble = new byte[128];
                Buffer.BlockCopy(all, 0, f.Preamble, 0, 128);
                f.HasPreamble = true;
                pos = 132;
                hasDicm = true;
            }
            else if (all.Length >= 4 && all[0] == 'D' && all[1] == 'I' && all[2] == 'C' && all[3] == 'M')
            {
                // Marker at offset 0 with no preamble: Preamble stays null and HasPreamble false.
                pos = 4;
                hasDicm = true;
            }

            // 2) 文件元信息（始终小端显式 VR）
            if (hasDicm)
            {
                // The meta group is always explicit VR little endian, whatever the body uses.
                var rdr = new DicomReader(all, pos, true, false);
                f.Meta = rdr.ReadMetaGroup(all.Length);
                // The body starts right after the last group 0002 element.
                pos = rdr.Position;
                var ts = Util.TrimValue(f.Meta.GetString(Tg.TransferSyntaxUID, Encoding.ASCII));
                // A missing or empty transfer syntax UID falls back to explicit VR little endian.
                f.TransferSyntax = string.IsNullOrEmpty(ts) ? TS.ExplicitVRLittleEndian : ts;
            }
            else
            {
                // With no marker the sniffed syntax is used and Meta stays null.
                var ts = SniffTransferSyntax(all, all.Length);
                if (ts == null) throw new DicomParseException("不是 DICOM 文件");
                f.TransferSyntax = ts;
            }

            // Must run before the body reader is built, because it sets the flags that reader
            // uses.
            f.ApplyTransferSyntax();

            // 3) 主数据集（压缩语法整体 inflate）
            byte[] body;
            var bodyPos = 0;
            if (f.Deflated)
            {
                // Everything after the meta group is inflated, so reader offsets index the
                // inflated buffer, starting at 0.
                body = Inflate(all, pos);
                bodyPos = 0;
            }
            else
            {
                body = all;
                bodyPos = pos;
            }

            var reader = new DicomReader(body, bodyPos, f.ExplicitVR, f.BigEndian);
            f.Dataset = reader.ReadDataset(body.Length);
            // An empty dataset is an error only without a DICM marker; with a marker it is
            // accepted.
            if (f.Dataset.Elements.Count == 0 && !hasDicm) throw new DicomParseException("不是 DICOM 文件");
            return f;
        }

        /// <summary>按传输语法定下读写参数。</summary>
        private void ApplyTransferSyntax()
        {
            // Only three UIDs change the flags; every other UID is read and written as explicit VR
            // little endian.
            switch (TransferSyntax)
            {
                case TS.ImplicitVRLittleEndian: ExplicitVR = false; BigEndian = false; Deflated = false; break;
                case TS.ExplicitVRBigEndian:    ExplicitVR = true;  BigEndian = true;  Deflated = false; break;
                case TS.DeflatedExplicitVRLE:   ExplicitVR = true;  BigEndian = false; Deflated = true;  break;
                default:             ExplicitVR = true;  BigEndian = false; Deflated = false; break; // 小端显式及其他
            }
        }

        // ---------------- 保存 ----------------

        /// <summary>把当前状态序列化为字节。</summary>
        public byte[] Save()
        {
            // Group lengths are fixed first so the serialized body carries values that match its
            // own bytes.
            DicomWriter.FixGroupLengths(Dataset, ExplicitVR, BigEndian);
            var body = DicomWriter.SerializeDataset(Dataset, ExplicitVR, BigEndian);
            if (Deflated) body = Deflate(body);

            var ms = new MemoryStream(body.Length + 4096);
            // Without Meta only the body is written, mirroring a load that found no marker.
            if (Meta != null)
            {
                if (HasPreamble)
                    ms.Write(Preamble ?? new byte[128], 0, 128);
                ms.Write(new byte[] { (byte)'D', (byte)'I', (byte)'C', (byte)'M' }, 0, 4);

                // 组长度元素：实时算出后元信息组的字节数
                var glen = Meta.Get(Tg.FileMetaGroupLength);
                // A missing (0002,0000) is created and placed in tag order so it is written first.
                if (glen == null)
                {
                    glen = new DicomElement { Tag = Tg.FileMetaGroupLength, VR = "UL" };
                    Meta.InsertSorted(glen);
                }
                // Sum of the explicit little-endian sizes of all other meta elements; e.g.
                // elements of 14, 30 and 26 bytes give 70.
                uint total = 0;
                foreach (var el in Meta.Elements)
                    if (!ReferenceEquals(el, glen))
                        total += (uint)DicomWriter.SerializeElement(el, true, false).Length;
                glen.VR = "UL";
                // Always little endian, because the meta group is written explicit little endian.
                glen.Value = new byte[] { (byte)total, (byte)(total >> 8), (byte)(total >> 16), (byte)(total >> 24) };
                glen.Items = null;
                glen.Undefined = false;

                var meta = DicomWriter.SerializeDataset(Meta, true, false);
                ms.Write(meta, 0, meta.Length);
            }
            ms.Write(body, 0, body.Length);
            return ms.ToArray();
        }

        public void SaveInPlace(string path)
        {
            var bytes = Save();
            // The new bytes go to a temporary file first, so a failed write leaves the original
            // untouched.
            var tmp = path + ".dcmtmp";
            File.WriteAllBytes(tmp, bytes);
            try
            {
                File.Delete(path);
                File.Move(tmp, path);
            }
            catch
            {
                // When both files still exist the original survives and the temporary file is
                // removed; when the original is already gone the temporary file is kept as the
                // only copy, and the exception is rethrown either way.
                try { if (File.Exists(tmp) && File.Exists(path)) File.Delete(tmp); } catch { }   // 原文件已删时留下临时文件
                throw;
            }
        }

        // ---------------- inflate / deflate ----------------

        private static byte[] Inflate(byte[] all, int offset)
        {
            // Reads from the offset to the end of the array as raw DEFLATE data.
            using (var src = new MemoryStream(all, offset, all.Length - offset))
            using (var ds = new DeflateStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream())
            {
                ds.CopyTo(dst);
                return dst.ToArray();
            }
        }

        private static byte[] Deflate(byte[] body)
        {
            using (var dst = new MemoryStream())
            {
                // RFC 1951 裸 DEFLATE（无 2 字节 zlib 头）
                using (var ds = new DeflateStream(dst, CompressionMode.Compress, true))
                    ds.Write(body, 0, body.Length);
                return dst.ToArray();
            }
        }
    }
}
