/*
 * Lets the user build a table of DICOM tag rules (tag, action, value), keep them as pipe-separated
 * text presets, and apply them to a chosen directory in the background. The grid is the only store
 * of rules. CollectRules turns its rows into the TagRule list that Start, SavePreset and
 * RulesForPreview all use. Start checks the directory and the rules, asks for confirmation, then
 * RunAsync runs Runner.Run on a task. The worker only writes _done and _total through a callback,
 * and a 150 ms UI timer reads them to draw progress. Completion is posted back with BeginInvoke to
 * restore the buttons, while Stop only cancels the token of the current run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace DicomTagTool
{
    /// <summary>“批量修改”标签卡片。</summary>
    class ModifyPanel : Panel
    {
        /// <summary>
        /// Log sink supplied by the owner; besides messages from the UI thread it is also handed to
        /// Runner.Run inside the background task.
        /// </summary>
        private readonly Action<string> _log;

        // 控件
        private TextBox _dir;
        private ComboBox _filter;
        private CheckBox _gin;
        private NumericUpDown _threads;
        private DataGridView _grid;
        private Button _run, _stop;
        private ProgressBar _bar;
        private Label _status;
        /// <summary>
        /// Replaced by a new source on every run in RunAsync; it stays null until the first run,
        /// which is why Stop checks it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Polls the progress counters on the UI thread, so the worker never touches a control
        /// while files are being processed.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tick;   // 进度刷新
        /// <summary>
        /// Written by the worker's progress callback and read by the timer tick; the tick copies
        /// both into locals once so one tick works from a single pair of values.
        /// </summary>
        private int _done, _total;

        /// <summary>
        /// Public delegate field that the preview button invokes only when something is attached;
        /// this panel does not run the preview itself.
        /// </summary>
        public Action PreviewRequested;            // 点“试运行预览”
        public string SelectedDirectory { get { return _dir.Text; } }

        public ModifyPanel(Action<string> log)
        {
            _log = log;
            // BuildUI must come before LoadDefaultRules, because AddRule writes into _grid, which
            // BuildUI creates.
            BuildUI();
            LoadDefaultRules();
            _tick = new System.Windows.Forms.Timer();
            _tick.Interval = 150;
            _tick.Tick += delegate
            {
                int total = _total, done = _done;
                // Maximum is set before Value and Value is clamped into 0..Maximum, so ProgressBar
                // never gets an out-of-range value; e.g. total 0 gives Maximum 1 and Value 0, and
                // done 250 with total 200 shows a full bar.
                _bar.Maximum = Math.Max(1, total);
                _bar.Value = Math.Min(Math.Max(0, done), _bar.Maximum);
                _status.Text = "已处理 " + done + " / " + total;
            };
        }

        // ---------------------------------------------------------- 界面搭建
        private void BuildUI()
        {
            Panel title = UI.Row(34);
            title.Controls.Add(UI.Title("批量修改 DICOM 标签"));

            Button browse;
            // PathRow hands back the path text box and the browse button through out parameters,
            // so the click handler below can be wired here.
            Panel rowDir = UI.PathRow("目录:", out _dir, out browse, 60);
            browse.Click += delegate
            {
                // A null result from the folder picker leaves the current path unchanged.
                string p = UI.PickFolder(this, _dir.Text);
                if (p != null) _dir.Text = p;
            };

            Panel rowOpt = UI.Row(44);
            FlowLayoutPanel optFlow = new FlowLayoutPanel();
            optFlow.Dock = DockStyle.Fill; optFlow.WrapContents = false;
            optFlow.FlowDirection = FlowDirection.LeftToRight;

            Label lblF = new Label(); lblF.Text = "文件过滤:"; lblF.AutoSize = true;
            lblF.Margin = new Padding(0, 11, 2, 0);
            _filter = new ComboBox();
            // DropDown style lets the user type any pattern besides the listed ones; Start
            // replaces an empty entry with *.*.
            _filter.DropDownStyle = ComboBoxStyle.DropDown;
            _filter.Items.AddRange(new object[] { "*.*", "*.dcm", "*.ima", "*.dic", "IMG*" });
            _filter.SelectedIndex = 0;
            _filter.Width = 85; _filter.Margin = new Padding(0, 7, 0, 4);

            _gin = new CheckBox(); _gin.Text = "生成新的 SOP Instance UID (-gin)";
            _gin.Checked = true; _gin.AutoSize = true; _gin.Margin = new Padding(24, 10, 0, 0);

            Label lblT = new Label(); lblT.Text = "线程:"; lblT.AutoSize = true;
            lblT.Margin = new Padding(24, 11, 2, 0);
            _threads = new NumericUpDown();
            _threads.Minimum = 1; _threads.Maximum = 64;
            // The processor count is clamped into 1..64 before it is assigned, because
            // NumericUpDown rejects a Value outside Minimum..Maximum; e.g. 128 cores gives 64.
            _threads.Value = Math.Max(1, Math.Min(64, Environment.ProcessorCount));
            _threads.Width = 50; _threads.Margin = new Padding(0, 7, 0, 4);

            optFlow.Controls.AddRange(new Control[] { lblF, _filter, _gin, lblT, _threads });
            rowOpt.Controls.Add(optFlow);

            // 说明
            Panel rowNote = UI.Row(22);
            Label note = new Label();
            note.Text = "始终递归处理全部子文件夹；非 DICOM 文件将自动跳过。";
            note.ForeColor = Color.Gray;
            note.Dock = DockStyle.Fill; note.TextAlign = ContentAlignment.MiddleLeft;
            rowNote.Controls.Add(note);

            // 规则表
            Panel rules = new Panel();
            rules.Padding = new Padding(20, 4, 20, 4);

            _grid = new DataGridView();
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.BackgroundColor = Color.White;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // EditOnEnter opens an editor as soon as a cell becomes current, which is why AddRule
            // has to call EndEdit after Rows.Add.
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;

            // The Name of each column is the key used by every Cells["..."] lookup in this class,
            // so renaming a column breaks all of them.
            DataGridViewTextBoxColumn cTag = new DataGridViewTextBoxColumn();
            cTag.HeaderText = "标签"; cTag.Width = 110; cTag.Name = "tag";
            DataGridViewTextBoxColumn cName = new DataGridViewTextBoxColumn();
            // Name, keyword and VR cells are read-only and are only filled from DicomDict when a
            // tag parses.
            cName.HeaderText = "中文名称"; cName.Width = 150; cName.Name = "name"; cName.ReadOnly = true;
            cName.DefaultCellStyle.BackColor = Color.FromArgb(244, 244, 244);
            DataGridViewTextBoxColumn cEng = new DataGridViewTextBoxColumn();
            cEng.HeaderText = "英文名称"; cEng.Width = 190; cEng.Name = "eng"; cEng.ReadOnly = true;
            cEng.DefaultCellStyle.BackColor = Color.FromArgb(244, 244, 244);
            DataGridViewTextBoxColumn cVr = new DataGridViewTextBoxColumn();
            cVr.HeaderText = "VR"; cVr.Width = 40; cVr.Name = "vr"; cVr.ReadOnly = true;
            cVr.DefaultCellStyle.BackColor = Color.FromArgb(244, 244, 244);
            DataGridViewComboBoxColumn cAct = new DataGridViewComboBoxColumn();
            cAct.HeaderText = "操作"; cAct.Width = 70; cAct.Name = "act";
            // These texts are what TagRule.ParseAction reads back from the cell and what
            // TagRule.ActionName writes into it, both here and in preset files.
            cAct.Items.AddRange(new object[] { "修改", "清空", "删除", "不操作" });
            cAct.FlatStyle = FlatStyle.Flat;
            DataGridViewTextBoxColumn cVal = new DataGridViewTextBoxColumn();
            cVal.HeaderText = "值"; cVal.Name = "val";
            cVal.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            _grid.Columns.AddRange(cTag, cName, cEng, cVr, cAct, cVal);
            _grid.CellEndEdit += GridCellEndEdit;
            // When the user starts typing in the placeholder row, the action is preset to 修改.
            _grid.DefaultValuesNeeded += delegate(object s, DataGridViewRowEventArgs e)
            {
                e.Row.Cells["act"].Value = "修改";
                SyncValueCell(e.Row);
            };
            // Handling DataError keeps the grid from showing its default error dialog, for example
            // when a loaded action text is not among the combo items.
            _grid.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.Cancel = true; };
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                // A combo change is committed at once, so CellValueChanged fires as soon as an
                // item is picked, not when the cell is left, and the value column updates right
                // away.
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewComboBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                // A negative row index means the header row, which has no cells to sync.
                if (e.RowIndex < 0) return;
                if (_grid.Columns[e.ColumnIndex].Name == "act")
                    SyncValueCell(_grid.Rows[e.RowIndex]);
            };
            rules.Controls.Add(_grid);

            // 规则行按钮
            Panel rowRule = UI.Row(36);
            FlowLayoutPanel fr = new FlowLayoutPanel();
            fr.Dock = DockStyle.Fill; fr.FlowDirection = FlowDirection.LeftToRight; fr.WrapContents = false;
            Button add = UI.Btn("添加行", SystemColors.Control, 75);
            Button del = UI.Btn("删除行", SystemColors.Control, 75);
            Button def = UI.Btn("恢复默认", SystemColors.Control, 85);
            Button load = UI.Btn("载入预设", SystemColors.Control, 85);
            Button save = UI.Btn("保存预设", UI.OkColor, 85);
            // Rows.Add puts an empty row in the grid; its action is not set here, and CollectRules
            // reads a null action as 修改.
            add.Click += delegate { _grid.Rows.Add(); };
            del.Click += delegate { DeleteSelectedRows(); };
            def.Click += delegate { LoadDefaultRules(); };
            load.Click += delegate { LoadPreset(); };
            save.Click += delegate { SavePreset(); };
            fr.Controls.AddRange(new Control[] { add, del, def, load, save });
            rowRule.Controls.Add(fr);

            // 操作按钮
            Panel rowAct = UI.Row(48);
            FlowLayoutPanel fa = new FlowLayoutPanel();
            fa.Dock = DockStyle.Fill; fa.FlowDirection = FlowDirection.LeftToRight; fa.WrapContents = false;
            Button pv = UI.Btn("试运行预览", UI.OkColor, 140); pv.Height = 36;
            // Preview is handed off to whoever subscribed; with no subscriber the click does
            // nothing.
            pv.Click += delegate { if (PreviewRequested != null) PreviewRequested(); };
            _run = UI.Btn("开始处理", UI.RunColor, 140); _run.Height = 36;
            // Stop stays disabled until RunAsync starts a run.
            _stop = UI.Btn("停止处理", UI.StopColor, 140); _stop.Height = 36; _stop.Enabled = false;
            _run.Click += delegate { Start(); };
            _stop.Click += delegate { Stop(); };
            fa.Controls.Add(pv); fa.Controls.Add(_run); fa.Controls.Add(_stop);
            rowAct.Controls.Add(fa);

            Panel rowBar = UI.Row(26);
            _bar = new ProgressBar(); _bar.Dock = DockStyle.Fill;
            rowBar.Controls.Add(_bar);

            Panel rowStatus = UI.Row(24);
            _status = new Label(); _status.Text = "就绪"; _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleCenter;
            rowStatus.Controls.Add(_status);

            // The fixed top rows, the stretching rules panel and the bottom rows are passed as
            // three separate groups.
            UI.Compose(this, new Control[] { title, rowDir, rowOpt, rowNote },
                       rules,
                       new Control[] { rowRule, rowAct, rowBar, rowStatus });
        }

        // 标签输入合法后自动补全名称列
        private void GridCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Only edits of the tag column matter; other columns need no normalising.
            if (e.RowIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name != "tag") return;
            DataGridViewRow row = _grid.Rows[e.RowIndex];
            // Convert.ToString returns an empty string for a null cell, so the text length checks
            // below always have a string.
            string text = Convert.ToString(row.Cells["tag"].Value);
            uint tag;
            // A valid tag is rewritten in canonical form and the derived name cells are refilled;
            // invalid non-empty text blanks them and marks the cell; empty text leaves the row
            // untouched, and CollectRules later skips it.
            if (Util.TryParseTag(text, out tag))
            {
                row.Cells["tag"].Value = Util.TagToString(tag);
                FillNameCells(row, tag);
                row.Cells["tag"].ErrorText = "";
            }
            else if (text.Length > 0)
            {
                row.Cells["name"].Value = "";
                row.Cells["eng"].Value = "";
                row.Cells["vr"].Value = "";
                row.Cells["tag"].ErrorText = "标签格式无效，正确格式例如 (0010,0010)";
            }
        }

        private static void FillNameCells(DataGridViewRow row, uint tag)
        {
            row.Cells["name"].Value = DicomDict.NameFor(tag);
            row.Cells["eng"].Value = DicomDict.KeywordFor(tag);
            row.Cells["vr"].Value = DicomDict.VRFor(tag);
        }

        // 选“不操作 / 清空 / 删除”时，值列显示为灰色只读
        private static void SyncValueCell(DataGridViewRow row)
        {
            // The placeholder row at the bottom and a null row are left alone.
            if (row == null || row.IsNewRow) return;
            object o = row.Cells["act"].Value;
            // An unset action cell is treated as 修改.
            RuleAction act = TagRule.ParseAction(o == null ? "修改" : o.ToString());
            DataGridViewCell val = row.Cells["val"];
            if (act == RuleAction.Set)
            {
                // The cell is cleared only when it was read-only, so the explanatory text from a
                // non-Set action is wiped when switching back, while a value typed under Set
                // stays.
                if (val.ReadOnly) { val.Value = ""; val.ReadOnly = false; }
                val.Style.BackColor = Color.White;
                val.Style.ForeColor = Color.Black;
            }
            else
            {
                // The explanation is stored as the cell value; CollectRules ignores the value
                // column for every non-Set action, so this text never becomes a rule value.
                val.Value = act == RuleAction.None ? "（这条规则不执行，标签原样保留）"
                          : act == RuleAction.Blank ? "（清空该标签的值）" : "（整条标签删除）";
                val.ReadOnly = true;
                val.Style.BackColor = Color.FromArgb(244, 244, 244);
                val.Style.ForeColor = Color.Gray;
            }
        }

        private void DeleteSelectedRows()
        {
            List<DataGridViewRow> toDel = new List<DataGridViewRow>();
            // SelectedCells can hold several cells of one row, so rows are deduplicated and
            // collected first; removing them inside this loop would change the collection being
            // enumerated.
            foreach (DataGridViewCell c in _grid.SelectedCells)
                if (!c.OwningRow.IsNewRow && !toDel.Contains(c.OwningRow))
                    toDel.Add(c.OwningRow);
            foreach (DataGridViewRow r in toDel) _grid.Rows.Remove(r);
        }

        // 追加一行
        public void AddRule(uint tag, RuleAction act, string value)
        {
            int i = _grid.Rows.Add();
            _grid.EndEdit();    // 表格显示时 Rows.Add() 会在空单元格上打开编辑框，先关掉，免得它把刚填的标签写回成空
            DataGridViewRow row = _grid.Rows[i];
            row.Cells["tag"].Value = Util.TagToString(tag);
            FillNameCells(row, tag);
            row.Cells["act"].Value = TagRule.ActionName(act);
            row.Cells["val"].Value = value;
            SyncValueCell(row);
            // For a Set rule the cursor lands on the value so it can be typed at once; for any
            // other action it lands on the tag.
            _grid.CurrentCell = row.Cells[act == RuleAction.Set ? "val" : "tag"];
        }

        // 默认规则：脱敏
        private void LoadDefaultRules()
        {
            // All existing rows, including user edits, are discarded before the defaults are
            // added.
            _grid.Rows.Clear();
            AddRule(Tg.PatientName, RuleAction.Set, "ANONYMIZED");
            AddRule(Tg.PatientID, RuleAction.Set,   "**");
            AddRule(0x00080080, RuleAction.Set,   "**");        // InstitutionName
            AddRule(0x00080081, RuleAction.Set,   "**");        // InstitutionAddress
            AddRule(0x00080090, RuleAction.Set,   "**");        // ReferringPhysicianName
            AddRule(0x00081070, RuleAction.Set,   "**");        // OperatorsName
            // A 不操作 rule shows the tag in the table but is left out of the active count in Start.
            AddRule(0x00201041, RuleAction.None,  "");          // SliceLocation
        }

        /// <summary>试运行预览用的规则，算法与真正的“开始处理”完全一致。</summary>
        public List<TagRule> RulesForPreview() { string e; return CollectRules(out e); }

        /// <summary>供【查看标签】页预览使用。</summary>
        public bool GenerateNewUid { get { return _gin.Checked; } }

        // --------------------------------------------------------- 取规则表
        /// <summary>把表格内容整理成规则列表；标签为空的行跳过，标签格式无效时返回 null。</summary>
        public List<TagRule> CollectRules(out string error)
        {
            // Rows are read in grid order and duplicate tags are kept as separate rules; the first
            // invalid tag aborts the whole list, e.g. rows "" and "abc" skip the first and return
            // null with an error quoting "abc".
            error = null;
            List<TagRule> list = new List<TagRule>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                object o = row.Cells["tag"].Value;
                string s = o == null ? "" : o.ToString().Trim();
                if (s.Length == 0) continue;                 // 标签列是“清空状态”，跳过
                uint tag;
                if (!Util.TryParseTag(s, out tag))
                { error = "标签 \"" + s + "\" 格式无效，应形如 (0010,0010)"; return null; }
                TagRule r = new TagRule();
                r.Tag = tag;
                object oa = row.Cells["act"].Value;
                r.Action = TagRule.ParseAction(oa == null ? "修改" : oa.ToString());
                // Only a Set rule keeps the value text; every other action gets an empty value,
                // whatever the cell shows.
                if (r.Action == RuleAction.Set)
                {
                    object ov = row.Cells["val"].Value;
                    r.Value = ov == null ? "" : ov.ToString();
                }
                else r.Value = "";
                list.Add(r);
            }
            return list;
        }

        // --------------------------------------------------------- 预设文件
        private static string PresetPath()
        {
            // The preset path next to the executable only supplies the starting folder for the
            // file dialogs.
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Application.ExecutablePath), "标签预设.txt");
        }

        private void SavePreset()
        {
            string err;
            List<TagRule> rules = CollectRules(out err);
            // Invalid rules stop the save before any dialog opens.
            if (rules == null) { MessageBox.Show(err, "预设保存失败"); return; }
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "预设文件 (*.txt)|*.txt";
                sfd.FileName = "标签预设.txt";
                sfd.InitialDirectory = System.IO.Path.GetDirectoryName(PresetPath());
                if (sfd.ShowDialog() != DialogResult.OK) return;
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                b.AppendLine("# DICOM TAG 工具 标签预设");
                b.AppendLine("# 每行格式: 标签|操作|值      操作 = 修改 / 清空 / 删除 / 不操作");
                foreach (TagRule r in rules)
                    b.AppendLine(Util.TagToString(r.Tag) + "|" + TagRule.ActionName(r.Action) + "|"
                                 + (r.Action == RuleAction.Set ? r.Value : ""));
                // UTF8Encoding(true) writes a byte order mark; LoadPreset reads with UTF-8, which
                // accepts it.
                System.IO.File.WriteAllText(sfd.FileName, b.ToString(), new System.Text.UTF8Encoding(true));
                _log("预设已保存: " + sfd.FileName);
            }
        }

        private void LoadPreset()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "预设文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                ofd.InitialDirectory = System.IO.Path.GetDirectoryName(PresetPath());
                if (ofd.ShowDialog() != DialogResult.OK) return;
                string[] lines = System.IO.File.ReadAllLines(ofd.FileName, System.Text.Encoding.UTF8);   // 先读，读不了时规则表不动
                _grid.Rows.Clear();
                int n = 0;
                // Blank lines, comment lines, lines with fewer than two fields and lines whose tag
                // does not parse are skipped silently; n counts only the rules actually added.
                foreach (string line in lines)
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    string[] parts = t.Split(new char[] { '|' }, 3);     // 值里可能也有 |
                    if (parts.Length < 2) continue;
                    uint tag;
                    if (!Util.TryParseTag(parts[0], out tag)) continue;
                    // The action text is trimmed but the value is kept as written, so spaces
                    // around it survive a save and load.
                    AddRule(tag, TagRule.ParseAction(parts[1].Trim()),
                            parts.Length > 2 ? parts[2] : "");
                    n++;
                }
                _log("已载入预设 " + ofd.FileName + "，共 " + n + " 条规则");
            }
        }

        // ---------------------------------------------------------- 执行
        private void Start()
        {
            // A non-existent directory or an invalid rule table stops here before any
            // confirmation.
            if (!System.IO.Directory.Exists(_dir.Text))
            { MessageBox.Show("请先选择一个存在的目录。", "提示"); return; }

            string err;
            List<TagRule> rules = CollectRules(out err);
            if (rules == null) { MessageBox.Show(err, "规则有误"); return; }

            int active = 0;     // 真正会执行的规则条数（“不操作”不算）
            foreach (TagRule r in rules) if (r.Action != RuleAction.None) active++;
            // With no active rule the run is still allowed when new SOP Instance UIDs are
            // requested, since the confirmation text says a new UID is made for each file.
            if (active == 0 && !_gin.Checked)
            { MessageBox.Show("没有会真正生效的规则（规则表为空，或全部是“不操作”）。", "提示"); return; }

            // 破坏性操作：二次确认
            string msg = "即将直接覆盖以下目录中的原始文件（不留备份）：\n\n" + _dir.Text
                       + "\n\n共 " + active + " 条规则"
                       + (_gin.Checked ? "，并为每个文件生成新的 SOP Instance UID" : "")
                       + "。\n\n确定继续吗？";
            if (MessageBox.Show(msg, "确认执行", MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Warning) != DialogResult.OK) return;

            RunOptions o = new RunOptions();
            o.Root = _dir.Text;
            // An empty filter box falls back to *.*.
            o.Filter = string.IsNullOrEmpty(_filter.Text) ? "*.*" : _filter.Text;
            o.GenerateNewUid = _gin.Checked;
            o.Threads = (int)_threads.Value;
            o.Rules = rules;

            _log("————— 开始修改标签 —————");
            foreach (TagRule r in rules)
                _log("  规则 " + Util.TagToString(r.Tag) + " " + DicomDict.NameFor(r.Tag)
                   + " → " + TagRule.ActionName(r.Action)
                   + (r.Action == RuleAction.Set ? " \"" + r.Value + "\"" : ""));
            // RunAsync returns at once; completion is reported later through the continuation.
            RunAsync(o);
        }

        private void RunAsync(RunOptions o)
        {
            _cts = new CancellationTokenSource();
            _run.Enabled = false; _stop.Enabled = true;
            // _total starts at 1 so the first tick shows 0 / 1, not 0 / 0, until the worker
            // reports.
            _done = 0; _total = 1; _tick.Start();
            CancellationToken ct = _cts.Token;

            // The token passed to StartNew cancels the task without running Runner.Run if
            // cancellation comes before it starts; the progress delegate only stores numbers for
            // the timer.
            Task.Factory.StartNew(delegate
            {
                return Runner.Run(o, _log,
                    delegate(int d, int tot) { _done = d; _total = tot; }, ct);
            }, ct).ContinueWith(delegate(Task<RunStats> t)
            {
                Action finish = delegate
                {
                    _tick.Stop();
                    _run.Enabled = true; _stop.Enabled = false;
                    // A task counts as canceled only when the cancellation surfaces as an
                    // OperationCanceledException for this token; if Runner.Run returns normally
                    // after a cancel, the completed-stats branch below runs.
                    if (t.IsCanceled) { _log("已取消。"); _status.Text = "已取消"; return; }
                    if (t.IsFaulted)
                    { _log("[错误] " + t.Exception.GetBaseException().Message); _status.Text = "出错"; return; }
                    RunStats st = t.Result;
                    // The bar is forced full using the scanned count from the result, not the last
                    // polled counters.
                    _bar.Maximum = Math.Max(1, st.Scanned); _bar.Value = _bar.Maximum;
                    string verb = "已修改";
                    _log("————— 完成：扫描 " + st.Scanned + " 个文件，DICOM " + st.Dicom + " 个，"
                       + verb + " " + st.Modified + " 个，跳过非 DICOM " + st.Skipped
                       + " 个，失败 " + st.Failed + " 个 —————");
                    _status.Text = verb + " " + st.Modified + " 个文件";
                };
                // The continuation does not run on the UI thread, so finish is marshalled with
                // BeginInvoke; that needs a window handle, and without one finish runs directly.
                if (IsHandleCreated) BeginInvoke(finish);
                else finish();
            });
        }

        private void Stop()
        {
            // This only requests cancellation; the Run button is re-enabled by finish once the
            // task has actually ended.
            if (_cts != null) { _cts.Cancel(); _log("正在停止…"); }
            _stop.Enabled = false;
        }
    }
}
