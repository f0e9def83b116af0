/*
 * Processes every file under a root folder in parallel, overwriting each file that changes, and
 * returns counts of what happened. Each worker loads one file and either anonymizes it with the
 * run-wide pseudonym table and UID map, or applies plain tag rules. The log and progress callbacks
 * are invoked from worker threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DicomTagTool
{
    class RunOptions
    {
        public string Root;
        public string Filter = "*.*";
        public bool GenerateNewUid;
        public List<TagRule> Rules;
        public AnonOptions Anon;       // null = 不做匿名化
        /// <summary>
        /// Values below one are clamped to a single worker in Run.
        /// </summary>
        public int Threads = Environment.ProcessorCount;
    }

    class RunStats
    {
        /// <summary>
        /// Plain fields so Run can update them with Interlocked from several threads.
        /// </summary>
        public int Scanned, Dicom, Modified, Skipped, Failed;
    }

    /// <summary>批量处理：递归找出目录下的文件，多线程逐个修改或匿名化后覆盖原文件</summary>
    static class Runner
    {
        /// <summary>root 下全部匹配 filter 的文件，始终递归全部子文件夹</summary>
        public static IEnumerable<string> EnumerateFiles(string root, string filter)
        {
            return Directory.EnumerateFiles(root, filter, SearchOption.AllDirectories);
        }

        public static RunStats Run(RunOptions o, Action<string> log, Action<int, int> progress, CancellationToken ct)
        {
            // 先取全文件列表：处理时生成的临时文件不会被再扫到
            List<string> files = EnumerateFiles(o.Root, o.Filter).ToList();
            var st = new RunStats();
            int done = 0;
            // 整次运行共用一个假名表和 UID 映射：同一患者同一假名，同一 UID 同一新值
            var pseudo = o.Anon != null ? new Pseudonymizer(o.Anon.Prefix) : null;
            var uidMap = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
            // Cancelling ct stops new files from starting and makes Parallel.ForEach throw
            // OperationCanceledException out of Run.
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, o.Threads), CancellationToken = ct };

            Parallel.ForEach(files, po, path =>
            {
                // Relative path for logging: the root prefix plus any leading separators are cut
                // off.
                string rel = path.Substring(o.Root.Length).TrimStart('\\', '/');
                try
                {
                    if (!DicomFile.LooksLikeDicom(path)) Interlocked.Increment(ref st.Skipped);
                    else
                    {
                        // Counted as DICOM before loading, so a file that then fails to load
                        // counts in both Dicom and Failed.
                        Interlocked.Increment(ref st.Dicom);
                        DicomFile f = DicomFile.Load(path);
                        var changes = new List<string>();
                        int n = o.Anon != null ? Anonymizer.Apply(f, o.Anon, pseudo, uidMap, changes)
                                               : TagEditor.ApplyRules(f, o.Rules, o.GenerateNewUid, changes);
                        // Files with no counted change are never rewritten.
                        if (n > 0)
                        {
                            f.SaveInPlace(path);
                            Interlocked.Increment(ref st.Modified);
                            log(rel + Environment.NewLine + "    " + string.Join(Environment.NewLine + "    ", changes));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one file is logged and counted, and the other files continue.
                    Interlocked.Increment(ref st.Failed);
                    log("[失败] " + rel + " —— " + ex.Message);
                }
                // Reached for skipped, modified, unchanged and failed files alike, so the progress
                // count reaches files.Count.
                Interlocked.Increment(ref st.Scanned);
                progress(Interlocked.Increment(ref done), files.Count);
            });
            return st;
        }
    }
}
