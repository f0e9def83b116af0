/*
 * Runs Runner.Run over temp folders of hand-built images to check batch results. It covers
 * rule-based rewriting with new UIDs, anonymization with consistent pseudonyms, damaged files
 * counted as failures, and cancellation. Each test instance gets its own folder, which Dispose
 * deletes. Log lines are collected in a locked list, because Run may log from several worker
 * threads. Image builds a file with fixed institution, SOP instance UID, study description and
 * slice location, plus any extra elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DicomTagTool.Tests
{
    public class RunnerTests : IDisposable
    {
        const uint InstitutionName = 0x00080080;
        const uint StudyDescription = 0x00081030;
        const uint SliceLocation = 0x00201041;
        const uint PrivateCreator = 0x00090010;

        readonly List<string> _log = new List<string>();
        readonly string dir = Dcm.NewDir();

        public void Dispose() { Directory.Delete(dir, true); }

        void Log(string s) { lock (_log) _log.Add(s); }

        static byte[] Image(string sop, params byte[][] more)
        {
            var els = new List<byte[]> { Dcm.E(InstitutionName, "LO", "HOSP"), Dcm.E(Tg.SOPInstanceUID, "UI", sop),
                                         Dcm.E(StudyDescription, "LO", "CT HEAD") };
            els.AddRange(more);
            els.Add(Dcm.E(SliceLocation, "DS", "12.5"));
            // Sorts the encoded elements by the tag in their first four bytes, group then element,
            // both little endian. For example, 08 00 80 00 gives key 0x00080080, so the dataset is
            // written in ascending tag order.
            return Dcm.File(Dcm.ExplicitLE, els.OrderBy(b => (uint)(b[0] | b[1] << 8) << 16 | (uint)(b[2] | b[3] << 8)).ToArray());
        }

        // 修改标签：递归处理子文件夹，跳过非 DICOM，按规则改写并生成新的 SOP Instance UID
        [Fact]
        public void ModifyJobRewritesEveryDicomFileInPlace()
        {
            string[] files = { Dcm.Write(dir, "a.dcm", Image("1.2.3.1", Dcm.E(Tg.PatientName, "PN", "OLD^NAME"))),
                               Dcm.Write(dir, Path.Combine("sub", "b.dcm"), Image("1.2.3.2", Dcm.E(Tg.PatientName, "PN", "OLD^NAME"))) };
            // A text file in the tree is scanned but skipped, not counted as failed.
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "this is a plain text file, not an image at all");
            var o = new RunOptions
            {
                Root = dir, GenerateNewUid = true, Threads = 2,
                Rules = new List<TagRule>
                {
                    new TagRule { Tag = Tg.PatientName, Action = RuleAction.Set, Value = "ANONYMIZED" },
                    new TagRule { Tag = InstitutionName, Action = RuleAction.Blank },
                    new TagRule { Tag = StudyDescription, Action = RuleAction.Delete },
                    new TagRule { Tag = SliceLocation, Action = RuleAction.None, Value = "99" },
                }
            };
            int calls = 0;
            // The callback runs once per scanned file and receives 3 each time, matching the three
            // scanned files.
            RunStats st = Runner.Run(o, Log, (d, n) => { Interlocked.Increment(ref calls); Assert.Equal(3, n); }, CancellationToken.None);

            // Three files are scanned: two are DICOM and both are modified, the text file is
            // skipped, and none fail.
            Assert.Equal(new[] { 3, 2, 2, 1, 0 }, new[] { st.Scanned, st.Dicom, st.Modified, st.Skipped, st.Failed });
            Assert.Equal(3, calls);
            // Log lines name files by their path relative to Root.
            Assert.Contains(_log, l => l.StartsWith(Path.Combine("sub", "b.dcm")));
            var uids = new HashSet<string>();
            foreach (string p in files)
            {
                DicomFile f = DicomFile.Load(p);
                Assert.Equal("ANONYMIZED", Dcm.Value(f, Tg.PatientName));
                Assert.Equal("", Dcm.Value(f, InstitutionName));
                Assert.Null(Dcm.Value(f, StudyDescription));
                Assert.Equal("12.5", Dcm.Value(f, SliceLocation));
                string uid = Dcm.Value(f, Tg.SOPInstanceUID);
                // New UIDs start with 2.25., and the meta group's media storage UID is changed to
                // the same value.
                Assert.StartsWith("2.25.", uid);
                Assert.Equal(uid, Dcm.Value(f, Tg.MediaStorageSOPInstanceUID, f.Meta));
                uids.Add(uid);
            }
            // Each file gets its own new UID.
            Assert.Equal(2, uids.Count);
        }

        // 匿名化：整次运行同一患者同一化名、同一 UID 同一新值；出生日期只留年份，私有标签删除
        [Fact]
        public void AnonymizationJobKeepsPseudonymsAndUidsConsistentAcrossFiles()
        {
            // Files of one patient share ID, name, birth date and study UID, and differ only in
            // SOP instance UID; each file also carries a private-group element.
            byte[] Patient(string id, string study, string sop) => Image(sop, Dcm.E(Tg.PatientName, "PN", "ZHANG^" + id),
                Dcm.E(Tg.PatientID, "LO", id), Dcm.E(Tg.PatientBirthDate, "DA", "19850612"),
                Dcm.E(Tg.StudyInstanceUID, "UI", study), Dcm.E(PrivateCreator, "LO", "ACME"));
            string[] files = { Dcm.Write(dir, "p1a.dcm", Patient("P1", "1.2.840.1", "1.2.3.1")),
                               Dcm.Write(dir, "p1b.dcm", Patient("P1", "1.2.840.1", "1.2.3.2")),
                               Dcm.Write(dir, Path.Combine("sub", "p2.dcm"), Patient("P2", "1.2.840.2", "1.2.3.3")) };
            // The anonymization options are the defaults collected from a newly built AnonPanel.
            var o = new RunOptions { Root = dir, Threads = 1, Anon = new AnonPanel(Log).CollectOptions() };

            RunStats st = Runner.Run(o, Log, (d, n) => { }, CancellationToken.None);

            Assert.Equal(3, st.Modified);
            DicomFile[] f = files.Select(DicomFile.Load).ToArray();
            // Pseudonyms are numbered per distinct patient: both P1 files get ANON0001 and P2 gets
            // ANON0002.
            Assert.Equal(new[] { "ANON0001", "ANON0001", "ANON0002" }, f.Select(x => Dcm.Value(x, Tg.PatientID)));
            Assert.Equal(new[] { "ANON0001", "ANON0001", "ANON0002" }, f.Select(x => Dcm.Value(x, Tg.PatientName)));
            // The birth date keeps the year and becomes January 1.
            Assert.All(f, x => Assert.Equal("19850101", Dcm.Value(x, Tg.PatientBirthDate)));
            Assert.All(f, x => Assert.Null(Dcm.Value(x, PrivateCreator)));
            Assert.All(f, x => Assert.Equal("", Dcm.Value(x, InstitutionName)));
            // Study UIDs are remapped consistently: the same original gives the same new value,
            // and different originals give different values.
            Assert.Equal(Dcm.Value(f[0], Tg.StudyInstanceUID), Dcm.Value(f[1], Tg.StudyInstanceUID));
            Assert.NotEqual("1.2.840.1", Dcm.Value(f[0], Tg.StudyInstanceUID));
            Assert.NotEqual(Dcm.Value(f[0], Tg.StudyInstanceUID), Dcm.Value(f[2], Tg.StudyInstanceUID));
            Assert.All(f, x => Assert.Equal(Dcm.Value(x, Tg.SOPInstanceUID), Dcm.Value(x, Tg.MediaStorageSOPInstanceUID, x.Meta)));
        }

        [Fact]
        public void DamagedFileCountsAsFailedAndTheRunGoesOn()
        {
            byte[] whole = Image("1.2.3.9", Dcm.E(Tg.PatientName, "PN", "OLD^NAME"));
            // Dropping the last 3 bytes cuts into the slice-location element, which sorts last, so
            // reading bad.dcm fails.
            Dcm.Write(dir, "bad.dcm", whole.Take(whole.Length - 3).ToArray());
            Dcm.Write(dir, "good.dcm", Image("1.2.3.1", Dcm.E(Tg.PatientName, "PN", "OLD^NAME")));
            var o = new RunOptions { Root = dir, Rules = new List<TagRule> { new TagRule { Tag = Tg.PatientName, Value = "X" } } };

            RunStats st = Runner.Run(o, Log, (d, n) => { }, CancellationToken.None);

            // Both files count as DICOM; the damaged one fails while good.dcm is still rewritten.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { st.Dicom, st.Modified, st.Failed });
            // A failure line starts with the failed marker and the file name, followed by the
            // reason.
            Assert.Contains(_log, l => l.StartsWith("[失败] bad.dcm —— "));
            Assert.Equal("X", Dcm.Value(DicomFile.Load(Path.Combine(dir, "good.dcm")), Tg.PatientName));
        }

        // 停止：不再取新文件，面板的任务以“已取消”结束
        [Fact]
        public void CancelStopsTakingFilesAndCancelsThePanelsTask()
        {
            for (int i = 0; i < 3; i++) Dcm.Write(dir, i + ".dcm", Image("1.2.3." + i, Dcm.E(Tg.PatientName, "PN", "OLD")));
            var o = new RunOptions { Root = dir, Threads = 1, Rules = new List<TagRule> { new TagRule { Tag = Tg.PatientName, Value = "X" } } };
            var cts = new CancellationTokenSource();
            int calls = 0;

            // The callback cancels after the first file. For StartNew to end the task as Canceled,
            // Run must throw OperationCanceledException carrying the same token that is passed
            // here.
            Task<RunStats> t = Task.Factory.StartNew(() => Runner.Run(o, Log, (d, n) => { calls++; cts.Cancel(); }, cts.Token), cts.Token);

            // Waiting on a canceled task throws an AggregateException.
            Assert.ThrowsAny<AggregateException>(() => t.Wait());
            Assert.True(t.IsCanceled);
            // Only one file is processed before Run stops.
            Assert.Equal(1, calls);
        }
    }
}
