/*
 * Builds the rows for the tag-view tab by walking two parsed files side by side, first the file
 * meta group and then the dataset. Compare merges the tags of both sides in ascending order and
 * renders each side's value through ValueCodec. Mark then classifies the row. Sequence items are
 * paired by position and recursed into one depth level deeper, so each element row is followed by
 * its item rows, and each item row by that item's elements. With no after file the file is
 * compared with itself, so no row is marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DicomTagTool
{
    /// <summary>查看标签页的一行：一个标签在变更前后的值</summary>
    class DiffRow
    {
        public uint Tag;
        public int Depth;          // 0 = 顶层，序列每深一层 +1
        public string VR;
        public string Old;         // null = 变更前没有这个标签
        public string New;         // null = 变更后被删除
        public bool Changed;
        public string Kind;        // 新增 / 删除 / 修改
    }

    /// <summary>对比同一文件的「原始」与「按方案改过之后」，逐个标签列出差异</summary>
    static class TagDiff
    {
        /// <summary>after 为 null 时只列当前值，没有任何变更</summary>
        public static List<DiffRow> Build(DicomFile before, DicomFile after, out int changeCount)
        {
            if (after == null) after = before;
            var rows = new List<DiffRow>();
            // The meta flag makes Compare render this group without the file's big-endian setting,
            // whatever the dataset's transfer syntax is.
            Compare(rows, before.Meta, after.Meta, before, after, true, 0);       // 文件元信息组，始终小端
            Compare(rows, before.Dataset, after.Dataset, before, after, false, 0);
            changeCount = rows.Count(r => r.Changed);
            return rows;
        }

        static void Compare(List<DiffRow> rows, DicomDataset x, DicomDataset y,
                            DicomFile fx, DicomFile fy, bool meta, int depth)
        {
            var tags = new SortedSet<uint>();
            if (x != null) foreach (DicomElement e in x.Elements) tags.Add(e.Tag);
            if (y != null) foreach (DicomElement e in y.Elements) tags.Add(e.Tag);
            foreach (uint tag in tags)
            {
                DicomElement ex = x != null ? x.Get(tag) : null;
                DicomElement ey = y != null ? y.Get(tag) : null;
                // The VR comes from the after element when there is one, otherwise from the before
                // element. At least one exists, because every tag in the set was taken from one of
                // the two sides.
                var r = new DiffRow { Tag = tag, Depth = depth, VR = (ey ?? ex).VR };
                if (ex != null) r.Old = ValueCodec.Display(ex, fx.TextEncoding, !meta && fx.BigEndian);
                if (ey != null) r.New = ValueCodec.Display(ey, fy.TextEncoding, !meta && fy.BigEndian);
                // An element present on both sides counts as modified when its VR or its rendered
                // text differs, so a VR change with identical text is still a modification.
                Mark(r, ex != null && ey != null && (ex.VR != ey.VR || r.Old != r.New));
                rows.Add(r);

                // 序列：按位置配对条目，条目内的元素深一层
                List<DicomItem> ix = ex != null && ex.Items != null ? ex.Items : new List<DicomItem>();
                List<DicomItem> iy = ey != null && ey.Items != null ? ey.Items : new List<DicomItem>();
                // Items are matched by index. If before has 2 items and after has 3, the third
                // item row gets only New and is marked added. Its elements are compared against a
                // null dataset, so each of them is added too.
                for (int i = 0; i < Math.Max(ix.Count, iy.Count); i++)
                {
                    var item = new DiffRow { Tag = Tg.Item, Depth = depth + 1, VR = "" };
                    if (i < ix.Count) item.Old = "第 " + (i + 1) + " 个条目";
                    if (i < iy.Count) item.New = "第 " + (i + 1) + " 个条目";
                    // Item rows are never marked modified; only a missing side makes them added or
                    // deleted.
                    Mark(item, false);
                    rows.Add(item);
                    Compare(rows, i < ix.Count ? ix[i].Dataset : null, i < iy.Count ? iy[i].Dataset : null,
                            fx, fy, meta, depth + 1);
                }
            }
        }

        static void Mark(DiffRow r, bool modified)
        {
            // Checked in order: no old value means added, no new value means deleted, and
            // otherwise the caller's flag decides. Kind stays null for unchanged rows, and Changed
            // is derived from that.
            r.Kind = r.Old == null ? "新增" : r.New == null ? "删除" : modified ? "修改" : null;
            r.Changed = r.Kind != null;
        }
    }
}
