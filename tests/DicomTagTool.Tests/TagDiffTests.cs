/*
 * Tests the tag comparison and the viewer tab. The first test diffs a parsed file against a second
 * parse that was edited by rules and by a direct change inside a sequence, then diffs with no
 * after file. The other tests show a ViewerPanel in a form, answer its modal dialogs from a timer,
 * and poll with Pump until the background preview or scan reaches the expected state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DicomTagTool.Tests
{
    public class TagDiffTests
    {
        const uint InstitutionName = 0x00080080;
        const uint StudyDescription = 0x00081030;
        const uint ReferencedImageSequence = 0x00081140;
        const uint ReferencedSOPClassUID = 0x00081150;

        /// <summary>
        /// Processes UI messages every 20 ms until the condition holds or 100 rounds (about 2
        /// seconds) pass. It does not fail on timeout, so the asserts that follow must catch that.
        /// </summary>
        static void Pump(Func<bool> until) { for (int i = 0; i < 100 && !until(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } }
        static Control Find(Control c, Func<Control, bool> p) => p(c) ? c : c.Controls.Cast<Control>().Select(x => Find(x, p)).FirstOrDefault(x => x != null);

        // 查看标签：改动前后对比出新增、修改、删除，序列内的变更在下一层
        [Fact]
        public void ViewerShowsAddedChangedDeletedAndNestedRows()
        {
            byte[] bytes = Dcm.File(Dcm.ExplicitLE,
                Dcm.E(StudyDescription, "LO", "CT HEAD"),
                Dcm.Undefined(ReferencedImageSequence, "SQ"), Dcm.Mark(Tg.Item, 0xFFFFFFFF),
                Dcm.E(ReferencedSOPClassUID, "UI", "1.2.3"), Dcm.E(Tg.ReferencedSOPInstanceUID, "UI", "1.2.4"),
                Dcm.Mark(Tg.ItemDelimitation, 0), Dcm.Mark(Tg.SequenceDelimitation, 0),
                Dcm.E(Tg.PatientName, "PN", "OLD"));
            // Two separate parses of the same bytes, so editing after leaves before unchanged.
            DicomFile before = DicomFile.Parse(bytes), after = DicomFile.Parse(bytes);
            var rules = new List<TagRule>
            {
                new TagRule { Tag = Tg.PatientName, Action = RuleAction.Set, Value = "NEW" },
                new TagRule { Tag = InstitutionName, Action = RuleAction.Set, Value = "HOSP" },
                new TagRule { Tag = StudyDescription, Action = RuleAction.Delete },
            };
            TagEditor.ApplyRules(after, rules, false, new List<string>());
            DicomDataset item = after.Dataset.Get(ReferencedImageSequence).Items[0].Dataset;
            // Changes a UID inside the first sequence item directly, to exercise the nested
            // comparison.
            TagEditor.SetString(after, item, Tg.ReferencedSOPInstanceUID, "9.9.9");

            int changes;
            List<DiffRow> rows = TagDiff.Build(before, after, out changes);

            // The first row comes from the meta group, group 2, because Build compares Meta before
            // Dataset.
            Assert.Equal(2, Util.Group(rows[0].Tag));
            DiffRow Row(uint tag) => rows.Single(r => r.Tag == tag);
            Assert.Equal(new[] { "修改", "OLD", "NEW" }, new[] { Row(Tg.PatientName).Kind, Row(Tg.PatientName).Old, Row(Tg.PatientName).New });
            Assert.Equal(new[] { "新增", null, "HOSP" }, new[] { Row(InstitutionName).Kind, Row(InstitutionName).Old, Row(InstitutionName).New });
            Assert.Equal(new[] { "删除", "CT HEAD", null }, new[] { Row(StudyDescription).Kind, Row(StudyDescription).Old, Row(StudyDescription).New });
            DiffRow nested = Row(Tg.ReferencedSOPInstanceUID);
            // The nested element sits one level below the top-level sequence that holds it.
            Assert.Equal(1, nested.Depth);
            Assert.Equal(new[] { "修改", "1.2.4", "9.9.9" }, new[] { nested.Kind, nested.Old, nested.New });
            Assert.False(Row(ReferencedSOPClassUID).Changed);
            // Four changes: the patient name is modified, the institution added, the study
            // description deleted and the nested UID modified. The sequence and item rows stay
            // unchanged.
            Assert.Equal(4, changes);
            Assert.Equal(changes, rows.Count(r => r.Changed));

            List<DiffRow> plain = TagDiff.Build(before, null, out changes);
            Assert.Equal(0, changes);
            // Without an after file, each row shows the same value on both sides.
            Assert.All(plain, r => Assert.True(!r.Changed && r.New == r.Old));
        }

        // 预览全部文件：匿名化设置取不到（null）时提示并停下，不把每个文件都记成读取失败
        [Fact]
        public void PreviewAllStopsWhenAnonymizationSettingsAreInvalid()
        {
            string dir = Dcm.NewDir();
            Dcm.Write(dir, "a.dcm", Dcm.File(Dcm.ExplicitLE, Dcm.E(Tg.PatientName, "PN", "OLD")));
            var boxes = new List<string>();
            using (var form = new Form { ClientSize = new System.Drawing.Size(1120, 660) })
            using (var closer = new Timer { Interval = 200 })
            {
                // AnonOptionsProvider returns null, which sends the preview down its
                // invalid-settings path.
                var viewer = new ViewerPanel(s => { }) { Dock = DockStyle.Fill, AnonOptionsProvider = () => null };
                form.Controls.Add(viewer);
                form.Show();
                closer.Tick += delegate   // 关掉弹出的消息框
                {
                    // Records each message box's title and closes it, so the test does not block
                    // on a modal box.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) { boxes.Add(box.Text); box.Close(); }
                };
                closer.Start();
                var files = (ListBox)Find(viewer, c => c is ListBox);

                viewer.StartPreview(1, dir);
                // Waits until the background listing has found the single file.
                Pump(() => files.Items.Count == 1);
                ((Button)Find(viewer, c => c is Button && c.Text == "预览全部文件")).PerformClick();
                // Waits the full pump time, so any message box has time to appear and be closed.
                Pump(() => false);

                // Exactly one box, titled "提示", appears, and the file's Error stays null, so no
                // file was marked as unreadable.
                Assert.Equal(new[] { "提示" }, boxes);
                Assert.Null(((PreviewFile)files.Items[0]).Error);
            }
            Directory.Delete(dir, true);
        }

        // 预览全部文件 / 扫描进行中：点浏览不另起一次扫描；点停止以“已取消”结束，不当作完整结果
        [Fact]
        public void BusyViewerIgnoresBrowseAndStopEndsAsCanceled()
        {
            string dir = Dcm.NewDir(), a = Path.Combine(dir, "a.dcm");
            Dcm.Write(dir, "a.dcm", Dcm.File(Dcm.ExplicitLE, Dcm.E(Tg.PatientName, "PN", "OLD")));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            Dcm.Write(dir, "sub/b.dcm", Dcm.File(Dcm.ExplicitLE, Dcm.E(Tg.PatientName, "PN", "OLD")));
            using (var form = new Form { ClientSize = new System.Drawing.Size(1120, 660) })
            using (var accept = new Timer { Interval = 200 })
            {
                // An empty rule list from ModifyRulesProvider gives the preview rules to apply.
                var viewer = new ViewerPanel(s => { }) { Dock = DockStyle.Fill, ModifyRulesProvider = () => new List<TagRule>() };
                form.Controls.Add(viewer);
                form.Show();
                accept.Tick += delegate   // 选择目录的对话框直接点确定
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) box.AcceptButton.PerformClick();
                };
                accept.Start();
                void Click(string text) => ((Button)Find(viewer, c => c is Button && c.Text == text)).PerformClick();
                var files = (ListBox)Find(viewer, c => c is ListBox);
                // Both labels are found by the initial text they show before anything runs.
                var info = (Label)Find(viewer, c => c is Label && c.Text.StartsWith("选择一个目录"));
                var status = (Label)Find(viewer, c => c is Label && c.Text == "就绪");

                viewer.StartPreview(0, dir);
                Pump(() => files.Items.Count == 2);
                // 把 a.dcm 换成命名管道：后台任务读到它就停住，直到这里打开一次写端；选中 b.dcm，界面线程不去读它
                files.SelectedIndex = 1;
                File.Delete(a);
                Process.Start("mkfifo", a).WaitForExit();
                // Opening the pipe read-write returns at once and gives the blocked reader a
                // writer; closing it straight away ends that reader's input.
                void Release() { using (new FileStream(a, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { } }

                Click("预览全部文件");
                // Browse is clicked while the preview runs; the list still holds both files, so no
                // new scan started.
                Click("浏览…");
                Assert.Equal(2, files.Items.Count);
                Click("停止");
                // Releases the pipe on every round, so the blocked task can see the stop and
                // finish as canceled.
                Pump(() => { Release(); return status.Text == "已取消"; });
                Assert.Equal("已取消", status.Text);

                Click("扫描目录");
                // Waits until one of the two files is processed, so the scan is midway when it is
                // stopped.
                Pump(() => status.Text == "已处理 1 / 2");
                Click("停止");
                Pump(() => { Release(); return info.Text == "扫描已取消。"; });
                // A stopped scan reports canceled in the info label instead of showing a complete
                // result.
                Assert.Equal("扫描已取消。", info.Text);
            }
            Directory.Delete(dir, true);
        }
    }
}
