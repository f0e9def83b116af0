/*
 * Anonymizes one loaded DICOM file in place and returns how many changes it made, adding a
 * readable line per change to the caller's list. Apply runs fixed steps in order: patient
 * pseudonym, birth date reduced to a year, the blank/delete rule table (recursing into sequence
 * items), private and overlay/curve removal, then UID remapping. The Pseudonymizer and the UID
 * dictionary are passed in from outside so several files anonymized in one run share them. The
 * same patient ID then gets the same pseudonym, and the same old UID gets the same new UID in
 * every file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DicomTagTool
{
    /// <summary>
    /// One row of the anonymization rule table: a tag number, the action to take on it, and a
    /// display label.
    /// </summary>
    class AnonTagRule
    {
        public uint Tag;
        public RuleAction Action;
        public string Label;
        public AnonTagRule(uint tag, RuleAction action, string label) { Tag = tag; Action = action; Label = label; }
        /// <summary>
        /// Renders the rule as the tag string, the label and the action name, separated by spaces
        /// and an arrow.
        /// </summary>
        public override string ToString() => Util.TagToString(Tag) + "  " + Label + "  →  " + TagRule.ActionName(Action);
    }

    /// <summary>
    /// User-chosen anonymization switches; the field initializers are the defaults, so
    /// overlay/curve removal is the only step off by default.
    /// </summary>
    class AnonOptions
    {
        public bool PseudoPatient = true;
        public string Prefix = "ANON";
        public bool BirthYearOnly = true;
        public bool RegenerateUids = true;
        public bool RemovePrivate = true;
        public bool RemoveOverlayCurve = false;
        /// <summary>
        /// Starts empty; callers fill it, for example from DefaultTagRules, and Apply reads it once
        /// per file.
        /// </summary>
        public List<AnonTagRule> TagRules = new List<AnonTagRule>();

        /// <summary>按 DICOM 基本保密配置文件（basic profile）预置的默认规则</summary>
        public static List<AnonTagRule> DefaultTagRules()
        {
            // Entries with RuleAction.None stay in the list but Apply skips them, so those tags
            // are left untouched. (0088,0140) is also in Anonymizer.UidTags, but with these rules
            // it is deleted before the UID step runs, so there is nothing left to remap.
            return new List<AnonTagRule>
            {
                // 清空（保留标签本身）
                new AnonTagRule(0x00080080, RuleAction.Blank, "机构名称"),
                new AnonTagRule(0x00080081, RuleAction.Blank, "机构地址"),
                new AnonTagRule(0x00080082, RuleAction.Delete, "机构代码序列"),
                new AnonTagRule(0x00081040, RuleAction.Blank, "机构科室名称"),
                new AnonTagRule(0x00081010, RuleAction.Blank, "站点名称"),
                new AnonTagRule(0x00181000, RuleAction.Blank, "设备序列号"),
                new AnonTagRule(0x00080090, RuleAction.Blank, "申请医师姓名"),
                new AnonTagRule(0x00080092, RuleAction.Blank, "申请医师地址"),
                new AnonTagRule(0x00080094, RuleAction.Blank, "申请医师电话"),
                new AnonTagRule(0x00080096, RuleAction.Delete, "申请医师标识序列"),
                new AnonTagRule(0x00081048, RuleAction.Blank, "记录医师"),
                new AnonTagRule(0x00081049, RuleAction.Delete, "记录医师标识序列"),
                new AnonTagRule(0x00081050, RuleAction.Blank, "执行医师姓名"),
                new AnonTagRule(0x00081052, RuleAction.Delete, "执行医师标识序列"),
                new AnonTagRule(0x00081060, RuleAction.Blank, "阅片医师姓名"),
                new AnonTagRule(0x00081062, RuleAction.Delete, "阅片医师标识序列"),
                new AnonTagRule(0x00081070, RuleAction.Blank, "操作员姓名"),
                new AnonTagRule(0x00081072, RuleAction.Delete, "操作员标识序列"),
                new AnonTagRule(0x00321032, RuleAction.Blank, "申请医师"),
                new AnonTagRule(0x00321033, RuleAction.Blank, "申请科室"),
                new AnonTagRule(0x00080050, RuleAction.Blank, "检查号(Accession)"),
                new AnonTagRule(0x00100021, RuleAction.Blank, "患者ID签发机构"),
                new AnonTagRule(0x00101000, RuleAction.Delete, "其他患者ID"),
                new AnonTagRule(0x00101001, RuleAction.Delete, "其他患者姓名"),
                new AnonTagRule(0x00101002, RuleAction.Delete, "其他患者ID序列"),
                new AnonTagRule(0x00101005, RuleAction.Delete, "患者出生姓名"),
                new AnonTagRule(0x00100032, RuleAction.Delete, "患者出生时间"),
                new AnonTagRule(0x00101040, RuleAction.Blank, "患者地址"),
                new AnonTagRule(0x00102154, RuleAction.Blank, "患者电话"),
                new AnonTagRule(0x00102160, RuleAction.Blank, "民族"),
                new AnonTagRule(0x00102180, RuleAction.Blank, "职业"),
                new AnonTagRule(0x00101090, RuleAction.Blank, "医疗记录定位符"),
                new AnonTagRule(0x00104000, RuleAction.Blank, "患者备注"),
                new AnonTagRule(0x00102000, RuleAction.Blank, "医疗警示"),
                new AnonTagRule(0x00102110, RuleAction.Blank, "过敏史"),
                new AnonTagRule(0x001021B0, RuleAction.Blank, "既往病史"),
                new AnonTagRule(0x00380300, RuleAction.Blank, "当前患者位置"),
                new AnonTagRule(0x00380400, RuleAction.Blank, "患者所属机构"),
                new AnonTagRule(0x00380500, RuleAction.Blank, "患者状态"),
                new AnonTagRule(0x00400006, RuleAction.Blank, "预约执行医师姓名"),
                new AnonTagRule(0x00400241, RuleAction.Blank, "执行站点AE"),
                new AnonTagRule(0x00400242, RuleAction.Blank, "执行站点名称"),
                new AnonTagRule(0x00400243, RuleAction.Blank, "执行站点位置"),
                new AnonTagRule(0x00400253, RuleAction.Blank, "执行步骤ID"),
                new AnonTagRule(0x0040A123, RuleAction.Blank, "人员姓名"),
                new AnonTagRule(0x00400275, RuleAction.Delete, "请求属性序列"),
                new AnonTagRule(0x00401001, RuleAction.Blank, "请求过程ID"),
                new AnonTagRule(0x00321060, RuleAction.Blank, "请求过程描述"),
                new AnonTagRule(0x04000561, RuleAction.Delete, "原始属性序列"),

                // 清除
                new AnonTagRule(0x00880140, RuleAction.Delete, "存储介质文件集UID"),

                // 建议清除/改写的研究级标签
                new AnonTagRule(0x00081030, RuleAction.None, "检查描述（有临床价值）"),
                new AnonTagRule(0x0008103E, RuleAction.None, "序列描述（有临床价值）"),
                new AnonTagRule(0x00181030, RuleAction.None, "协议名称（有临床价值）"),
                new AnonTagRule(0x00204000, RuleAction.None, "图像备注"),
                new AnonTagRule(0x00101010, RuleAction.None, "患者年龄（有临床价值）"),
                new AnonTagRule(0x00100040, RuleAction.None, "患者性别（有临床价值）"),
            };
        }
    }

    /// <summary>同一原始患者ID始终得到同一假名；不同ID依次编号</summary>
    class Pseudonymizer
    {
        private readonly string _prefix;
        /// <summary>
        /// Counts distinct IDs seen so far; it is only read and changed under _lock, together with
        /// _map.
        /// </summary>
        private int _counter;
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly object _lock = new object();

        /// <summary>
        /// A null or empty prefix falls back to "ANON", so pseudonyms never start with an empty
        /// prefix.
        /// </summary>
        public Pseudonymizer(string prefix) { _prefix = string.IsNullOrEmpty(prefix) ? "ANON" : prefix; }

        public string Pseudo(string origId)
        {
            // A null ID and an empty ID share the key "", so files with no PatientID all get one
            // common pseudonym.
            string key = origId ?? "";
            lock (_lock)
            {
                string v;
                if (!_map.TryGetValue(key, out v))
                {
                    _counter++;
                    // D4 pads to at least four digits: the first new ID becomes "ANON0001" and the
                    // 10000th becomes "ANON10000". Numbers depend on which file a parallel run
                    // reaches first.
                    v = _prefix + _counter.ToString("D4", CultureInfo.InvariantCulture);
                    _map[key] = v;
                }
                return v;
            }
        }

        /// <summary>
        /// Number of distinct original IDs mapped so far; it equals _counter because each new key
        /// increments both.
        /// </summary>
        public int PatientCount { get { lock (_lock) { return _map.Count; } } }
    }

    static class Anonymizer
    {
        /// <summary>这些标签的值按同一映射替换为同一个新 UID（递归到所有序列）</summary>
        static readonly uint[] UidTags =
        {
            0x00080014, Tg.SOPInstanceUID, Tg.ReferencedSOPInstanceUID, 0x00041511, Tg.StudyInstanceUID, Tg.SeriesInstanceUID,
            Tg.FrameOfReferenceUID, Tg.SynchronizationFrameOfReferenceUID, 0x00880140, 0x00281199, 0x00203401,
        };
        /// <summary>
        /// Hash set copy of UidTags, so the per-element check in RemapUids is a set lookup rather
        /// than an array scan.
        /// </summary>
        static readonly HashSet<uint> UidTagSet = new HashSet<uint>(UidTags);

        /// <summary>检查相关的日期标签</summary>
        static readonly uint[] StudyDateTags =
        {
            0x00080020, 0x00080021, 0x00080022, 0x00080023,
            0x00400244,
        };

        /// <summary>
        /// 对一个数据集应用匿名化。
        /// pseudo/uidMap 为跨文件共享的映射，以保证"同一患者假名一致"、"同一 UID 对应 UID"。
        /// </summary>
        public static int Apply(DicomFile f, AnonOptions o,
                                Pseudonymizer pseudo,
                                ConcurrentDictionary<string, string> uidMap,
                                List<string> changes)
        {
            // Running total of changes; the batch runner saves the file only when this is above
            // zero.
            int n = 0;
            DicomDataset ds = f.Dataset;
            Encoding enc = f.TextEncoding;

            // 读取原 PatientID 用于假名
            string origId = ds.GetString(Tg.PatientID, enc);
            // The original name is read only so the change log can show the old identity; the
            // pseudonym is derived from the ID alone.
            string origName = ds.GetString(Tg.PatientName, enc);

            // 假名化 PatientName / PatientID
            if (o.PseudoPatient)
            {
                // PatientName and PatientID are both set to the same pseudonym, and the step
                // counts as two changes even when the values were already equal.
                string ps = pseudo.Pseudo(origId);
                TagEditor.SetString(f, ds, Tg.PatientName, ps);
                TagEditor.SetString(f, ds, Tg.PatientID, ps);
                changes.Add("患者身份 \"" + origName + "\" / \"" + origId + "\" → " + ps);
                n += 2;
            }

            // 出生日期仅保留年份
            if (o.BirthYearOnly)
            {
                string bd = ds.GetString(Tg.PatientBirthDate, enc);
                // Values shorter than four characters are left as they are, because the year
                // cannot be taken from them.
                if (bd.Length >= 4)
                {
                    // Example: "19850623" becomes "19850101"; a stored "19850101" already equals
                    // the result and is neither rewritten nor counted.
                    string nd = bd.Substring(0, 4) + "0101";
                    if (nd != bd)
                    {
                        TagEditor.SetString(f, ds, Tg.PatientBirthDate, nd);
                        changes.Add("出生日期 " + bd + " → " + nd);
                        n++;
                    }
                }
            }

            // 按规则表格清空/删除
            var map = new Dictionary<uint, RuleAction>();
            // Flattens the rule list into a tag→action map; if a tag appears twice, the later rule
            // wins.
            foreach (AnonTagRule r in o.TagRules)
            {
                if (r.Action == RuleAction.None) continue;
                map[r.Tag] = r.Action;
            }
            // Actions other than Delete in this map take the blanking branch of ApplyRecursive.
            int done = ApplyRecursive(f, ds, map, changes);
            if (done > 0) changes.Add("清理隐私标签 " + done + " 处（含序列内嵌套的）");
            n += done;

            // 删除私有标签
            if (o.RemovePrivate)
            {
                // Runs after the rule table, so a private tag is removed here whatever its rule
                // said.
                int r = ds.RemoveWhere(t => Util.IsPrivate(t));
                if (r > 0) { changes.Add("删除私有标签 " + r + " 个"); n += r; }
            }
            // 删除叠加层/曲线
            if (o.RemoveOverlayCurve)
            {
                int r = ds.RemoveWhere(t => Util.IsOverlay(t) || Util.IsCurve(t));
                if (r > 0) { changes.Add("删除叠加层/曲线数据 " + r + " 个"); n += r; }
            }

            // 替换 UID 并保持对应关系
            if (o.RegenerateUids)
            {
                // UIDs are remapped last, after deletions, so removed elements are not given new
                // UIDs.
                int r = RemapUids(f, ds, uidMap);
                if (f.Meta != null)
                {
                    // The remapped SOP Instance UID is copied into the file meta header so the
                    // header and the dataset carry the same instance UID.
                    string mid = ds.GetString(Tg.SOPInstanceUID, Encoding.ASCII);
                    if (!string.IsNullOrEmpty(mid))
                    {
                        TagEditor.SetString(f, f.Meta, Tg.MediaStorageSOPInstanceUID, mid);
                        r++;
                    }
                }
                if (r > 0) { changes.Add("重新生成 UID " + r + " 处（同一检查/序列保持一致）"); n += r; }
            }

            return n;
        }

        /// <summary>
        /// Applies the tag→action map to one dataset and to every nested item dataset, and returns
        /// how many elements were deleted or emptied.
        /// </summary>
        static int ApplyRecursive(DicomFile f, DicomDataset ds, Dictionary<uint, RuleAction> map, List<string> changes)
        {
            int n = 0;
            // Walks backwards so RemoveAt only shifts elements that have already been visited.
            for (int i = ds.Elements.Count - 1; i >= 0; i--)
            {
                DicomElement e = ds.Elements[i];
                RuleAction a;
                if (map.TryGetValue(e.Tag, out a))
                {
                    // A deleted element is skipped with continue, so any sequence it held is
                    // dropped without being visited.
                    if (a == RuleAction.Delete) { ds.Elements.RemoveAt(i); n++; continue; }
                    // 清空
                    if (e.Value != null && e.Value.Length > 0) { e.Value = new byte[0]; e.Items = null; e.Undefined = false; e.Encapsulated = null; n++; }
                }
                if (e.Items != null)
                    foreach (DicomItem it in e.Items)
                        if (it.Dataset != null) n += ApplyRecursive(f, it.Dataset, map, changes);
            }
            return n;
        }

        /// <summary>
        /// Replaces the value of every UID-tag element that Walk reports with its mapped new UID,
        /// and returns the number replaced.
        /// </summary>
        static int RemapUids(DicomFile f, DicomDataset ds, ConcurrentDictionary<string, string> uidMap)
        {
            int n = 0;
            ds.Walk((owner, el) =>
            {
                if (!UidTagSet.Contains(el.Tag)) return;
                // Missing, empty or whitespace-only values are left alone, so no empty string ever
                // gets a mapping.
                if (el.Value == null || el.Value.Length == 0) return;
                string old = Util.TrimValue(Encoding.ASCII.GetString(el.Value));
                if (old.Length == 0) return;
                // GetOrAdd returns the stored value even when threads race, so all files agree on
                // the new UID for the same old one.
                string nw = uidMap.GetOrAdd(old, k => Util.NewUid());
                byte[] b = Encoding.ASCII.GetBytes(nw);
                // UID values must have even length; the extra byte stays 0x00 from the new array,
                // e.g. a 63-byte UID is written as 64 bytes.
                if ((b.Length & 1) == 1)
                {
                    byte[] p = new byte[b.Length + 1];
                    Buffer.BlockCopy(b, 0, p, 0, b.Length);
                    b = p;
                }
                // VR is forced to "UI" so the element is written as a UID even if it was read with
                // another VR.
                el.Value = b; el.VR = "UI"; n++;
            });
            return n;
        }
    }
}
