/*
 * Sets, blanks and deletes single tags from string input, choosing each tag's VR and encoding the
 * text into bytes. ApplyRules walks a rule list in order, writes group-0002 tags to the meta
 * header and others to the dataset, and logs each change. Before any rule runs, EnsureCharsetFor
 * may move the dataset to GB18030 and declare it. After the rules, ApplyRules can give the file
 * one new SOP Instance UID in both places. The anonymizer calls SetString directly.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DicomTagTool
{
    /// <summary>对一个标签的修改操作（字符串化接口，UI 和匿名化都走这里）</summary>
    static class TagEditor
    {
        /// <summary>组 0002 改文件元信息，其他改数据集</summary>
        static DicomDataset TargetOf(DicomFile f, uint tag)
        {
            // Meta may be null; ApplyRules skips such rules.
            if (Util.Group(tag) == 2) return f.Meta;
            return f.Dataset;
        }

        /// <summary>判断该标签在目标数据集里应当用的 VR（已存在则沿用，新增则查字典）</summary>
        public static string VRFor(DicomDataset ds, uint tag)
        {
            DicomElement ex = ds != null ? ds.Get(tag) : null;
            // An existing valid VR is kept unless it is "UN", in which case the dictionary VR is
            // tried; "UN" is the final fallback.
            if (ex != null && Util.IsValidVR(ex.VR) && ex.VR != "UN") return ex.VR;
            string dv = DicomDict.VRFor(tag);
            return Util.IsValidVR(dv) ? dv : "UN";
        }

        /// <summary>按字符串值设置（存在则改、不存在则插入）</summary>
        public static void SetString(DicomFile f, DicomDataset ds, uint tag, string value)
        {
            string vr = VRFor(ds, tag);
            // Encoding happens before the dataset is touched, so an SQ tag or a bad number throws
            // and leaves the element unchanged.
            byte[] bytes = ValueCodec.Encode(vr, value, f.TextEncoding, f.BigEndian);

            DicomElement ex = ds.Get(tag);
            if (ex == null)
            {
                ex = new DicomElement { Tag = tag };
                ds.InsertSorted(ex);
            }
            // Resets sequence and pixel-fragment state so the element holds only the new plain
            // value.
            ex.VR = vr;
            ex.Value = bytes;
            ex.Items = null;
            ex.Undefined = false;
            ex.Encapsulated = null;
        }

        /// <summary>应用一组字符串化规则。返回成功修改的次数。</summary>
        public static int ApplyRules(DicomFile f, IList<TagRule> rules, bool generateNewUid, List<string> changes)
        {
            int n = 0;

            // 若要写入非 ASCII 文本而文件没有 SpecificCharacterSet，补上 GB18030
            EnsureCharsetFor(f, rules);

            foreach (TagRule r in rules)
            {
                if (r.Action == RuleAction.None) continue;
                DicomDataset ds = TargetOf(f, r.Tag);
                if (ds == null) continue;

                string name = DicomDict.NameFor(r.Tag);
                DicomElement ex = ds.Get(r.Tag);
                // The old value as displayed; it is compared with the new one and shown in the
                // log.
                string old = ex == null ? null : ValueCodec.Display(ex, f.TextEncoding, f.BigEndian);

                if (r.Action == RuleAction.Delete)
                {
                    // Deleting a tag that is absent does nothing and is not counted.
                    if (ex == null) continue;
                    ds.Remove(r.Tag); changes.Add(Util.TagToString(r.Tag) + " " + name + " 删除（原值 \"" + old + "\"）"); n++;
                }
                else
                {
                    string val = r.Action == RuleAction.Blank ? "" : (r.Value ?? "");
                    // An existing element whose displayed value already equals the target is
                    // skipped; an absent one is always inserted, even for Blank.
                    if (ex != null && old == val) continue;
                    SetString(f, ds, r.Tag, val);
                    string detail = r.Action == RuleAction.Blank ? "清空" : "改为 \"" + val + "\"";
                    changes.Add(Util.TagToString(r.Tag) + " " + name + " " + detail +
                                (ex == null ? "（原本不存在，已插入）" : "（原值 \"" + old + "\"）")); n++;
                }

                // 改了字符集本身，后面的编码立即跟着换
                if (r.Tag == Tg.SpecificCharacterSet) f.ResetEncoding();
            }

            if (generateNewUid)
            {
                // One UID is used for both the dataset and the meta header so the two agree.
                string uid = Util.NewUid();
                SetString(f, f.Dataset, Tg.SOPInstanceUID, uid);
                if (f.Meta != null) SetString(f, f.Meta, Tg.MediaStorageSOPInstanceUID, uid);
                changes.Add("生成新的 SOP Instance UID: " + uid); n++;
            }
            return n;
        }

        /// <summary>
        /// 规则里若要写入当前编码表示不了的字符而文件又没声明 SpecificCharacterSet，
        /// 就把文件整体改到 GB18030 并声明；否则那些字符写出去会丢失或出错。
        /// </summary>
        static void EnsureCharsetFor(DicomFile f, IList<TagRule> rules)
        {
            // Only Set rules with non-ASCII values matter here; if there are none, nothing
            // changes.
            if (f.Dataset == null) return;
            // 收集规则里出现的非 ASCII 文本值
            var nonAscii = new List<string>();
            foreach (TagRule r in rules)
            {
                if (r.Action != RuleAction.Set) continue;
                if (!Util.IsAscii(r.Value)) nonAscii.Add(r.Value);
            }
            if (nonAscii.Count == 0) return;

            string existing = f.Dataset.GetString(Tg.SpecificCharacterSet, Encoding.ASCII);
            bool noCharset = string.IsNullOrEmpty(existing);

            // 看当前编码能否表达这些非 ASCII 值
            Encoding cur = f.TextEncoding;
            bool allRepresentable = true;
            foreach (string s in nonAscii)
                if (!RoundTrips(cur, s)) { allRepresentable = false; break; }

            // If a charset is declared and every value survives a round trip, the file is left
            // alone. Otherwise the declaration is rewritten, and existing text is recoded only
            // when some value does not fit.
            if (!noCharset && allRepresentable) return;   // 已有正确声明且能表达，无需改动

            // 把原有文本先转成 Unicode 再以 GB18030 重新编码（原来可能声明的是 ISO-8859-1 等单字节集）
            if (!allRepresentable)
            {
                Encoding target = Util.EncodingForCharset("GB18030");
                // Existing non-ASCII text is decoded with the old encoding and re-encoded, so it
                // keeps its meaning under the new declaration.
                Transcode(f.Dataset, cur, target);
            }
            // 写入声明（CS 用 ASCII，内容是 "GB18030"）
            DicomElement cs = new DicomElement { Tag = Tg.SpecificCharacterSet, VR = "CS" };
            // The trailing space makes the 7-character term an even 8 bytes.
            cs.Value = Encoding.ASCII.GetBytes("GB18030 ");
            f.Dataset.Remove(Tg.SpecificCharacterSet);
            f.Dataset.InsertSorted(cs);
            // Refreshes f.TextEncoding so the rule values written next use GB18030.
            f.ResetEncoding();
        }

        static bool RoundTrips(Encoding enc, string s)
        {
            // An encoder that replaces unmappable characters yields a different string, and one
            // that throws is caught; both count as not representable.
            try { return enc.GetString(enc.GetBytes(s)) == s; }
            catch { return false; }
        }

        /// <summary>按新编码重写数据集里所有文本值（只处理带扩展文本编码的 VR）</summary>
        static void Transcode(DicomDataset ds, Encoding from, Encoding to)
        {
            ds.Walk((owner, el) =>
            {
                if (el.Value == null || el.Value.Length == 0) return;
                if (!ExtendedTextVRs.Contains(el.VR)) return;
                // 字节全是 ASCII 则无需动
                bool hasHigh = false;
                // Values of pure ASCII bytes read the same in both encodings, so they are not
                // rewritten.
                for (int i = 0; i < el.Value.Length; i++) if (el.Value[i] > 127) { hasHigh = true; break; }
                if (!hasHigh) return;
                string s = from.GetString(el.Value);
                byte[] nb = to.GetBytes(s);
                // Odd results are padded with a space, the text padding byte, to keep even length.
                if ((nb.Length & 1) == 1)
                {
                    byte[] p = new byte[nb.Length + 1];
                    Buffer.BlockCopy(nb, 0, p, 0, nb.Length);
                    p[nb.Length] = 0x20;
                    nb = p;
                }
                el.Value = nb;
            });
        }

        static readonly HashSet<string> ExtendedTextVRs = new HashSet<string>(StringComparer.Ordinal)
        { "PN", "LO", "LT", "SH", "ST", "UT", "UC" };
    }
}
