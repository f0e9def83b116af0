/*
 * Scans a folder for DICOM files and shows each file's tags next to what the selected scheme would
 * change them to, all in memory. The scheme is either the Modify Tags page's rules or the
 * Anonymization page's settings. A background task lists the files, and the file selection then
 * drives a synchronous load-and-diff on the UI thread. Search and show-mode only re-filter the
 * cached rows. Preview All runs the chosen scheme over a snapshot of every file on a worker task
 * and records a change count or error per item. Both background jobs report progress through
 * shared counters that a UI timer polls, and they marshal their results back with BeginInvoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DicomTagTool
{
    /// <summary>查看标签 / 变更预览：列出目录下的 DICOM 文件，并按当前规则（或匿名化设置）预览这次会改什么，
    /// 新增 / 修改 / 删除的标签用颜色区分。纯文本，不写盘。</summary>
    internal class ViewerPanel : Panel
    {
        /// <summary>
        /// Callback that receives every log line this panel produces.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Files found by the last completed scan; it is filled only on the UI thread after the
        /// scan task succeeds, and Preview All updates the Changes and Error of these same objects.
        /// </summary>
        private readonly List<PreviewFile> _items = new List<PreviewFile>();

        // ---- 控件 ----
        private TextBox _dir;
        private TextBox _search;
        private ComboBox _filter;
        private ComboBox _scheme;
        private ComboBox _showMode;
        private ListBox _files;
        private DataGridView _grid;
        private Label _info;
        private Label _status;
        private ProgressBar _bar;
        private Button _scan;
        private Button _previewAll;
        private Button _stop;

        /// <summary>
        /// Replaced by each Scan or Preview All; the Stop button cancels whichever is current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// UI-thread timer that polls _done and _total, because the worker tasks write those
        /// counters but must not touch controls.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick;
        /// <summary>
        /// Count of processed files, written by the worker task and read by the timer.
        /// </summary>
        private int _done;
        private int _total;

        // ---- 预览结果 ----
        private readonly List<DiffRow> _rows = new List<DiffRow>();

        /// <summary>
        /// Row background for tags that will be added; DelColor marks deleted tags and ModColor
        /// marks changed values.
        /// </summary>
        private static readonly Color AddColor = Color.FromArgb(0xD8, 0xF5, 0xD8);
        private static readonly Color DelColor = Color.FromArgb(0xFF, 0xD8, 0xD8);
        private static readonly Color ModColor = Color.FromArgb(0xFF, 0xF3, 0xC0);

        /// <summary>双击某个标签行，把该标签的 (组,元素) 交给主窗口加到变更规则里。</summary>
        public event Action<uint> AddToRules;

        /// <summary>取【修改标签】页当前的规则；返回 null 表示那里的规则填得不对。</summary>
        public Func<List<TagRule>> ModifyRulesProvider;
        /// <summary>【修改标签】页的 SOP Instance UID 是否选了“按每个文件随机生成”。</summary>
        public Func<bool> GinProvider;
        /// <summary>取【DICOM 匿名化】页当前的设置；返回 null 表示那里的设置填得不对。</summary>
        public Func<AnonOptions> AnonOptionsProvider;

        /// <summary>
        /// BuildUI must run before the timer is wired, since the tick handler uses _bar and
        /// _status.
        /// </summary>
        public ViewerPanel(Action<string> log)
        {
            _log = log;
            BuildUI();

            _tick = new System.Windows.Forms.Timer();
            _tick.Interval = 150;
            _tick.Tick += delegate
            {
                // Each shared counter is read once into a local so the bar and the label show the
                // same pair.
                int total = _total, done = _done;
                // Maximum stays at least 1 and Value is clamped into 0..Maximum, because
                // ProgressBar throws on an out-of-range Value; for example done=5 with total=0
                // gives Maximum 1 and Value 1.
                _bar.Maximum = Math.Max(1, total);
                _bar.Value = Math.Min(Math.Max(0, done), _bar.Maximum);
                _status.Text = "已处理 " + done + " / " + total;
            };
        }

        // ============================================================
        //  由主窗口调用：切到这一页并开始预览（文件过滤 + 预览方案）
        // ============================================================
        public void StartPreview(int scheme, string dir)
        {
            // An out-of-range scheme index is ignored; a valid one that differs from the current
            // selection fires SelectedIndexChanged, which redraws the selected file.
            if (scheme >= 0 && scheme < _scheme.Items.Count)
            {
                _scheme.SelectedIndex = scheme;
            }
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // The folder comparison ignores case, so "D:\Data" and "d:\data" count as the same
                // folder and do not trigger a rescan.
                bool changed = !string.Equals(_dir.Text, dir, StringComparison.OrdinalIgnoreCase);
                _dir.Text = dir;
                // A rescan happens only when the folder changed or nothing has been scanned yet;
                // otherwise, or when the folder is invalid, the current file is just redrawn under
                // the chosen scheme.
                if (changed || _items.Count == 0)
                {
                    Scan();
                    return;
                }
            }
            ShowSelectedFile();
        }

        // ============================================================
        //  界面
        // ============================================================
        private void BuildUI()
        {
            var header = UI.Row(34);
            header.Controls.Add(UI.Title("查看标签 / 变更预览"));

            Button dirBtn;
            var dirRow = UI.PathRow("目录:", out _dir, out dirBtn, 60);
            // A null result from PickFolder means nothing was chosen; a chosen folder starts a
            // scan at once.
            dirBtn.Click += delegate
            {
                string d = UI.PickFolder(this, _dir.Text);
                if (d != null) { _dir.Text = d; Scan(); }
            };

            var scanRow = UI.Row(44);
            var scanFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };

            var filterLab = new Label { Text = "文件过滤:", AutoSize = true, Margin = new Padding(0, 11, 2, 0) };
            _filter = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDown,
                Width = 85,
                Margin = new Padding(0, 7, 0, 4)
            };
            // The combo box is editable, so the user may type any pattern; Scan treats blank text
            // as "*.*".
            _filter.Items.AddRange(new object[] { "*.*", "*.dcm", "*.ima", "*.dic", "IMG*" });
            _filter.SelectedIndex = 0;

            _scan = UI.Btn("扫描目录", UI.RunColor, 90);
            _scan.Margin = new Padding(10, 6, 0, 4);
            _scan.Click += delegate { Scan(); };

            var schemeLab = new Label { Text = "预览方案:", AutoSize = true, Margin = new Padding(28, 11, 2, 0) };
            _scheme = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 210,
                Margin = new Padding(0, 7, 0, 4)
            };
            // The item order is part of the logic: index 0 means the modify rules, 1 means
            // anonymization and 2 means current values only, and BuildDiff, ApplyPreview, Refill
            // and PreviewAll all test these indices.
            _scheme.Items.AddRange(new object[] { "按【修改标签】页的规则", "按【DICOM 匿名化】页的设置", "不预览，只看当前值" });
            _scheme.SelectedIndex = 0;
            _scheme.SelectedIndexChanged += delegate { ShowSelectedFile(); };

            _previewAll = UI.Btn("预览全部文件", SystemColors.Control, 110);
            _previewAll.Margin = new Padding(14, 6, 0, 4);
            _previewAll.Click += delegate { PreviewAll(); };

            _stop = UI.Btn("停止", UI.StopColor, 70);
            _stop.Margin = new Padding(6, 6, 0, 4);
            _stop.Enabled = false;
            // Disables itself at once; SetBusy(false) in the task continuation then restores all
            // three buttons.
            _stop.Click += delegate { if (_cts != null) _cts.Cancel(); _stop.Enabled = false; };

            scanFlow.Controls.Add(filterLab);
            scanFlow.Controls.Add(_filter);
            scanFlow.Controls.Add(_scan);
            scanFlow.Controls.Add(schemeLab);
            scanFlow.Controls.Add(_scheme);
            scanFlow.Controls.Add(_previewAll);
            scanFlow.Controls.Add(_stop);
            scanRow.Controls.Add(scanFlow);

            var showRow = UI.Row(40);
            var showFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            var showLab = new Label { Text = "显示:", AutoSize = true, Margin = new Padding(0, 9, 2, 0) };
            _showMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 160,
                Margin = new Padding(0, 5, 0, 4)
            };
            _showMode.Items.AddRange(new object[] { "全部标签", "仅显示将变更的标签" });
            _showMode.SelectedIndex = 0;
            // Show mode and search only re-filter the rows already in _rows, so they never reload
            // the file.
            _showMode.SelectedIndexChanged += delegate { Refill(); };

            var searchLab = new Label { Text = "搜索:", AutoSize = true, Margin = new Padding(24, 9, 2, 0) };
            _search = new TextBox { Width = 240, Margin = new Padding(0, 5, 0, 4) };
            _search.TextChanged += delegate { Refill(); };

            var hint = new Label
            {
                Text = "　绿色 = 新增　黄色 = 修改　红色 = 删除　（双击一行可把该标签加入修改规则）",
                ForeColor = Color.Gray,
                AutoSize = true,
                Margin = new Padding(10, 9, 0, 0)
            };
            showFlow.Controls.Add(showLab);
            showFlow.Controls.Add(_showMode);
            showFlow.Controls.Add(searchLab);
            showFlow.Controls.Add(_search);
            showFlow.Controls.Add(hint);
            showRow.Controls.Add(showFlow);

            var infoRow = UI.Row(24);
            _info = new Label
            {
                Text = "选择一个目录后点【扫描目录】，左侧会列出全部 DICOM 文件。",
                ForeColor = Color.Gray,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            infoRow.Controls.Add(_info);

            // ---- 主区：左文件列表，右标签表格 ----
            var body = new Panel { Padding = new Padding(20, 4, 20, 4) };
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 160 };
            bool splitOk = false;
            // 窗口比较窄时设置 SplitContainer.SplitterDistance 可能抛 ArgumentOutOfRangeException，
            // 所以只在尺寸足够时设置一次。
            split.SizeChanged += delegate
            {
                // The width test guards the 240-pixel distance from the exception described above;
                // once set, later resizes leave the splitter alone.
                if (splitOk || split.Width < 500) return;
                splitOk = true;
                try { split.SplitterDistance = 240; } catch { }
            };

            var filesGb = new GroupBox { Text = " 文件列表 ", Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 6) };
            _files = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Consolas", 9f) };
            // Every selection change reloads the file from disk and rebuilds its diff.
            _files.SelectedIndexChanged += delegate { ShowSelectedFile(); };
            filesGb.Controls.Add(_files);
            split.Panel1.Controls.Add(filesGb);

            var gridGb = new GroupBox { Text = " 标签内容 ", Dock = DockStyle.Fill, Padding = new Padding(6, 4, 6, 6) };
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };
            // Column Names are used as lookup keys: "tag" is read on double-click and "new" is
            // hidden by Refill.
            AddCol("标签", "tag", 95);
            AddCol("中文名称", "name", 130);
            AddCol("英文名称", "eng", 165);
            AddCol("VR", "vr", 36);
            // The two value columns share the leftover width equally through equal fill weights.
            var oldCol = AddCol("当前值", "old", 200); oldCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; oldCol.FillWeight = 50;
            var newCol = AddCol("变更后", "new", 200); newCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; newCol.FillWeight = 50;
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                // The tag is parsed back from the displayed text, which Refill may have prefixed
                // with indentation spaces for nested rows.
                object tv = _grid.Rows[e.RowIndex].Cells["tag"].Value;
                uint t;
                if (tv != null && Util.TryParseTag(tv.ToString(), out t) && AddToRules != null)
                {
                    AddToRules(t);
                }
            };
            gridGb.Controls.Add(_grid);
            split.Panel2.Controls.Add(gridGb);

            body.Controls.Add(split);

            var barRow = UI.Row(22);
            _bar = new ProgressBar { Dock = DockStyle.Fill };
            barRow.Controls.Add(_bar);

            var statusRow = UI.Row(24);
            _status = new Label { Text = "就绪", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            statusRow.Controls.Add(_status);

            UI.Compose(this,
                new Control[] { header, dirRow, scanRow, showRow, infoRow },
                body,
                new Control[] { barRow, statusRow });
        }

        /// <summary>
        /// Creates a text column, adds it to _grid and returns it so the caller can adjust sizing.
        /// </summary>
        private DataGridViewTextBoxColumn AddCol(string header, string name, int width)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = header, Name = name, Width = width };
            _grid.Columns.Add(c);
            return c;
        }

        // ============================================================
        //  扫描目录
        // ============================================================
        private void Scan()
        {
            // SetBusy disables _scan during both a scan and Preview All, so its Enabled state
            // doubles as the busy flag.
            if (!_scan.Enabled) return;     // 扫描或预览还没结束，不另起一次
            if (!Directory.Exists(_dir.Text))
            {
                MessageBox.Show("请先选择一个存在的目录。", "提示");
                return;
            }
            string root = _dir.Text;
            string filter = string.IsNullOrEmpty(_filter.Text) ? "*.*" : _filter.Text;
            // All previous results are cleared before the task starts, so a cancelled or failed
            // scan leaves an empty list.
            _items.Clear();
            _files.Items.Clear();
            _rows.Clear();
            _grid.Rows.Clear();
            _info.Text = "正在扫描…";

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            SetBusy(true);
            // _total starts at 1 so the bar has a non-zero maximum until the real file count is
            // known.
            _done = 0; _total = 1; _tick.Start();

            Task.Factory.StartNew(delegate
            {
                // The enumeration is materialized first so the total is known before any progress
                // is reported.
                var all = Runner.EnumerateFiles(root, filter).ToList();
                _total = Math.Max(1, all.Count);
                var found = new List<PreviewFile>();
                int seen = 0;
                foreach (var p in all)
                {
                    ct.ThrowIfCancellationRequested();     // 停止：任务以“已取消”结束，不当作完整结果
                    // Progress counts every enumerated file, including those LooksLikeDicom
                    // rejects.
                    _done = ++seen;
                    if (!DicomFile.LooksLikeDicom(p)) continue;
                    string rel = GetRelative(root, p);
                    found.Add(new PreviewFile { Path = p, Name = rel });
                }
                return found;
            }, ct).ContinueWith(delegate(Task<List<PreviewFile>> t)
            {
                Action done = delegate
                {
                    _tick.Stop();
                    SetBusy(false);
                    // Results from a cancelled scan are discarded, so _items stays empty.
                    if (t.IsCanceled) { _info.Text = "扫描已取消。"; return; }
                    if (t.IsFaulted)
                    {
                        _info.Text = "扫描失败: " + t.Exception.GetBaseException().Message;
                        _log("[失败] 扫描目录 " + root + " —— " + t.Exception.GetBaseException().Message);
                        return;
                    }
                    _items.AddRange(t.Result);
                    RefreshFileList();
                    _bar.Value = 0;
                    _info.Text = "共 " + _items.Count + " 个 DICOM 文件。点左侧文件查看标签；"
                        + "点【预览全部文件】统计每个文件的变更数。";
                    _status.Text = "已列出 " + _items.Count + " 个文件";
                    _log("已扫描 " + root + "，找到 " + _items.Count + " 个 DICOM 文件");
                    // Selecting the first file fires the selection handler, which shows its tags
                    // at once.
                    if (_items.Count > 0) _files.SelectedIndex = 0;
                };
                // Controls are touched only on the UI thread through BeginInvoke; without a window
                // handle there is no message loop to post to, so the action runs directly.
                if (IsHandleCreated) BeginInvoke(done); else done();
            });
        }

        /// <summary>
        /// Gives the path relative to root when it starts with root, ignoring case, with leading
        /// separators removed; for example root "D:\scan" and "D:\scan\a\1.dcm" give "a\1.dcm".
        /// Other paths fall back to the bare file name.
        /// </summary>
        private static string GetRelative(string root, string path)
        {
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                string rel = path.Substring(root.Length);
                return rel.TrimStart('\\', '/');
            }
            return Path.GetFileName(path);
        }

        private void RefreshFileList()
        {
            // Re-adding every item makes the list redraw each item's text after Changes or Error
            // were updated; restoring the old index reselects that file, which reloads its diff.
            int sel = _files.SelectedIndex;
            _files.BeginUpdate();
            _files.Items.Clear();
            _files.Items.AddRange(_items.ToArray());
            if (sel >= 0 && sel < _files.Items.Count) _files.SelectedIndex = sel;
            _files.EndUpdate();
        }

        /// <summary>
        /// Stop is enabled exactly when Scan and Preview All are not.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _scan.Enabled = !busy;
            _previewAll.Enabled = !busy;
            _stop.Enabled = busy;
        }

        // ============================================================
        //  显示选中文件的标签（含变更对比）
        // ============================================================
        private void ShowSelectedFile()
        {
            // The diff is computed synchronously on the UI thread, so a large file blocks the
            // window while it loads.
            PreviewFile item = _files.SelectedItem as PreviewFile;
            if (item == null) return;
            try
            {
                int changes;
                string note;
                _rows.Clear();
                _rows.AddRange(BuildDiff(item.Path, out changes, out note));
                // Keeps the item's change count in line with what the grid shows for it.
                item.Changes = changes;
                _info.Text = note;
                Refill();
            }
            catch (Exception ex)
            {
                // A read failure is recorded on the item and leaves an empty grid instead of stale
                // rows from the previous file.
                item.Error = ex.Message;
                _rows.Clear();
                _grid.Rows.Clear();
                _info.Text = "读取失败: " + ex.Message;
                _log("[失败] 读取 " + item.Path + " —— " + ex.Message);
            }
        }

        /// <summary>对比「原始」与「按当前方案改过之后」得到的标签列表；note 是 Transfer Syntax 等信息。</summary>
        private List<DiffRow> BuildDiff(string path, out int changeCount, out string note)
        {
            // The file is loaded twice: "before" stays untouched and "after" is modified in
            // memory, so nothing is written to disk.
            DicomFile before = DicomFile.Load(path);
            DicomFile after = null;
            string extra = "";
            if (_scheme.SelectedIndex != 2)
            {
                after = DicomFile.Load(path);
                int applied = ApplyPreview(after, out extra);
                // When the settings cannot be obtained, after becomes null and TagDiff.Build gets
                // no modified copy; the "will change" part of the note is then omitted.
                if (applied < 0) after = null;
            }
            List<DiffRow> rows = TagDiff.Build(before, after, out changeCount);
            // Example note: file name | transfer syntax | "Explicit VR Little Endian" | tag count,
            // plus the change count when a modified copy exists and any message from ApplyPreview.
            note = Path.GetFileName(path) + "　|　"
                 + before.TransferSyntax + "　|　"
                 + (before.ExplicitVR ? "Explicit VR" : "Implicit VR") + (before.BigEndian ? " Big Endian" : " Little Endian")
                 + "　|　共 " + rows.Count + " 个标签";
            if (after != null) note += "　|　将变更 " + changeCount + " 处";
            if (!string.IsNullOrEmpty(extra)) note += "　|　" + extra;
            return rows;
        }

        /// <summary>按选中的预览方案改动 f，返回变更数；note 里是随机生成值的说明。返回 -1 表示取不到设置。</summary>
        private int ApplyPreview(DicomFile f, out string note)
        {
            note = "";
            var changes = new List<string>();
            // Any index other than 1 uses the modify rules; BuildDiff never calls this for index
            // 2.
            if (_scheme.SelectedIndex == 1)
            {
                AnonOptions opts = AnonOptionsProvider != null ? AnonOptionsProvider() : null;
                if (opts == null) { note = "取不到匿名化设置"; return -1; }
                var ps = new Pseudonymizer(opts.Prefix);
                // A fresh Pseudonymizer and cache are created on every call, so each single-file
                // preview is computed independently of other files.
                var cache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
                int n = Anonymizer.Apply(f, opts, ps, cache, changes);
                if (opts.RegenerateUids) note = "UID 为随机生成，实际执行时的值会不同";
                return n;
            }
            List<TagRule> rules = ModifyRulesProvider != null ? ModifyRulesProvider() : null;
            if (rules == null) { note = "【修改标签】页的规则填写有误"; return -1; }
            // A missing GinProvider counts as false, so no SOP Instance UID is generated.
            bool gin = GinProvider != null && GinProvider();
            int c = TagEditor.ApplyRules(f, rules, gin, changes);
            if (gin) note = "SOP Instance UID 为随机生成，实际执行时的值会不同";
            return c;
        }

        // ============================================================
        //  把 _rows 填进表格（按搜索框和“显示哪些”过滤）
        // ============================================================
        private void Refill()
        {
            string search = _search.Text.Trim();
            bool onlyChanged = _showMode.SelectedIndex == 1;
            bool byScheme = _scheme.SelectedIndex != 2;
            // The "after" column is hidden when the scheme is "current values only", because
            // nothing is compared.
            _grid.Columns["new"].Visible = byScheme;

            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (DiffRow r in _rows)
            {
                if (onlyChanged && !r.Changed) continue;
                // Nested rows are indented three spaces per depth level; Depth 2 gives six spaces
                // before the tag.
                string indent = r.Depth > 0 ? new string(' ', r.Depth * 3) : "";
                string tagText = indent + Util.TagToString(r.Tag);
                string name = DicomDict.NameFor(r.Tag);
                string eng = DicomDict.KeywordFor(r.Tag);
                // A null Old means the tag does not exist yet, and a null New means it will be
                // removed; the placeholder text is shown instead.
                string oldV = r.Old == null ? "（无此标签）" : r.Old;
                string newV = r.New == null ? "（将被删除）" : r.New;
                if (search.Length > 0)
                {
                    // Search is a case-insensitive substring test over all displayed columns
                    // joined together, including the indentation and the placeholder texts.
                    string all = tagText + " " + name + " " + eng + " " + r.VR + " " + oldV + " " + newV;
                    if (all.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                }
                int i = _grid.Rows.Add(new object[] { tagText, name, eng, r.VR, oldV, newV });
                // Rows are colored only while a scheme is active; a Kind other than "新增" or "删除"
                // gets the modified color.
                if (r.Changed && byScheme)
                {
                    var gr = _grid.Rows[i];
                    if (r.Kind == "新增") gr.DefaultCellStyle.BackColor = AddColor;
                    else if (r.Kind == "删除") gr.DefaultCellStyle.BackColor = DelColor;
                    else gr.DefaultCellStyle.BackColor = ModColor;
                }
            }
            _grid.ResumeLayout();
            // Shows how many rows passed the filters out of all rows in the diff.
            _status.Text = "显示 " + _grid.Rows.Count + " / " + _rows.Count + " 个标签";
        }

        // ============================================================
        //  预览全部文件（统计每个文件会有几处变更，不写盘）
        // ============================================================
        private void PreviewAll()
        {
            if (_items.Count == 0)
            {
                MessageBox.Show("请先扫描目录。", "提示");
                return;
            }
            if (_scheme.SelectedIndex == 2)
            {
                MessageBox.Show("当前预览方案是“不预览”，请先选择一个方案。", "提示");
                return;
            }
            // The worker iterates a copy of the array, so a later change to _items does not affect
            // the running loop.
            PreviewFile[] snapshot = _items.ToArray();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            SetBusy(true);
            _done = 0; _total = snapshot.Length; _tick.Start();
            _log("开始预览全部文件的变更（只计算，不写入盘）…");

            int scheme = _scheme.SelectedIndex;
            // The providers read controls on other pages, so they are called here on the UI thread
            // before the task starts.
            List<TagRule> rules = scheme == 0 && ModifyRulesProvider != null ? ModifyRulesProvider() : null;
            bool gin = GinProvider != null && GinProvider();
            AnonOptions anon = scheme == 1 && AnonOptionsProvider != null ? AnonOptionsProvider() : null;
            // && binds tighter than ||, so this rejects only the provider that the chosen scheme
            // actually needs.
            if (scheme == 0 && rules == null || scheme == 1 && anon == null)
            {
                _tick.Stop();
                SetBusy(false);
                MessageBox.Show(scheme == 0 ? "【修改标签】页的规则填写有误，请先修正。" : "【DICOM 匿名化】页的设置填写有误，请先修正。", "提示");
                return;
            }

            Task.Factory.StartNew(delegate
            {
                // Unlike ApplyPreview, one Pseudonymizer and one cache are shared by every file in
                // this run.
                var ps = anon != null ? new Pseudonymizer(anon.Prefix) : null;
                var cache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
                int withChange = 0, totalChanges = 0;
                foreach (PreviewFile item in snapshot)
                {
                    ct.ThrowIfCancellationRequested();     // 停止：任务以“已取消”结束，不当作完整结果
                    // A per-file failure is stored on the item and the loop continues; only
                    // cancellation ends the task early.
                    try
                    {
                        DicomFile f = DicomFile.Load(item.Path);
                        int c = 0;
                        var changes = new List<string>();
                        if (anon != null) c = Anonymizer.Apply(f, anon, ps, cache, changes);
                        else c = TagEditor.ApplyRules(f, rules, gin, changes);
                        item.Changes = c;
                        item.Error = null;
                        if (c > 0) { withChange++; totalChanges += c; }
                    }
                    catch (Exception ex)
                    {
                        item.Error = ex.Message;
                        item.Changes = 0;
                    }
                    // Counts failed files too, so the bar reaches the total.
                    _done++;
                }
                // Element 0 is the number of files with at least one change; element 1 is the sum
                // of all their changes.
                return new[] { withChange, totalChanges };
            }, ct).ContinueWith(delegate(Task<int[]> t)
            {
                Action done = delegate
                {
                    _tick.Stop();
                    SetBusy(false);
                    // The list is refreshed before the outcome is checked, so counts and errors
                    // written before a cancel or fault are still shown.
                    RefreshFileList();
                    if (t.IsCanceled) { _status.Text = "已取消"; _log("预览已取消。"); return; }
                    if (t.IsFaulted) { _status.Text = "出错"; _log("[错误] " + t.Exception.GetBaseException().Message); return; }
                    _bar.Value = _bar.Maximum;
                    int withChange = t.Result[0], totalChanges = t.Result[1];
                    // This counts errors over _items, which holds the same objects as the
                    // snapshot, including errors from earlier single-file reads.
                    int failed = _items.Count(x => x.Error != null);
                    _status.Text = "有变更的文件 " + withChange + " / " + snapshot.Length;
                    _log("预览完成：" + snapshot.Length + " 个文件，其中 " + withChange + " 个会被修改，合计 "
                        + totalChanges + " 处变更" + (failed > 0 ? "，读取失败 " + failed + " 个" : "") + "（未写盘）");
                };
                if (IsHandleCreated) BeginInvoke(done); else done();
            });
        }
    }
}
