/*
 * Builds a WinForms panel that collects anonymization settings from checkboxes and an editable tag
 * grid, turns them into an AnonOptions, and after a confirmation dialog runs Runner.Run on a
 * background task over the chosen directory. The grid is seeded from AnonOptions.DefaultTagRules,
 * and CollectOptions reads it back row by row. Progress reaches the UI through two int fields: the
 * worker callback writes them and a 150 ms timer reads them. When the task ends, a continuation
 * posts the final state back with BeginInvoke. The preview button only raises PreviewRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DicomTagTool
{
    /// <summary>
    /// 匿名化标签页：去除 PHI（姓名、ID、生日等）。按“清空 / 删除 / 不操作”逐条编辑预设标签，
    /// 也可自行添加任意标签；需二次确认，直接修改原始文件，不生成备份。
    /// </summary>
    class AnonPanel : Panel
    {
        /// <summary>
        /// Used for every status line this panel writes, and also handed to Runner.Run as its log
        /// sink.
        /// </summary>
        readonly Action<string> _log;
        /// <summary>
        /// Public delegate field, null-checked before each call, so leaving it unset makes the
        /// preview button do nothing.
        /// </summary>
        public Action PreviewRequested;     // 试运行预览由主窗体切到【查看标签】页

        TextBox _dir;
        ComboBox _filter;
        TextBox _prefix;
        CheckBox _cbPseudo, _cbBirth, _cbUid, _cbPriv, _cbOverlay;
        NumericUpDown _threads;
        DataGridView _tags;
        Button _run, _stop;
        ProgressBar _bar;
        Label _status;

        /// <summary>
        /// Loaded once in BuildUI and never edited, so the restore-recommended button always
        /// rebuilds the grid from the same defaults whatever the user changed.
        /// </summary>
        List<AnonTagRule> _allRules;            // 预设标签规则全集
        /// <summary>
        /// Replaced on each Start; Stop cancels whichever source is current.
        /// </summary>
        CancellationTokenSource _cts;
        readonly System.Windows.Forms.Timer _tick;
        /// <summary>
        /// Written by the progress callback passed to Runner.Run and read by the timer; Start
        /// resets them to 0 and 1 before the worker begins.
        /// </summary>
        int _done, _total;

        public string SelectedDirectory { get { return _dir.Text; } }

        public AnonPanel(Action<string> log)
        {
            _log = log;
            BuildUI();

            _tick = new System.Windows.Forms.Timer();
            _tick.Interval = 150;
            _tick.Tick += delegate
            {
                // Copies both values into locals and clamps, so an out-of-step pair still gives a
                // legal bar value: total 0 gives Maximum 1, and done 5 with total 3 gives Value 3.
                int total = _total, done = _done;
                _bar.Maximum = Math.Max(1, total);
                _bar.Value = Math.Min(Math.Max(0, done), _bar.Maximum);
                _status.Text = "已处理 " + done + " / " + total;
            };
        }

        void BuildUI()
        {
            Panel head = UI.Row(34);
            head.Controls.Add(UI.Title("DICOM 匿名化（去除患者隐私信息）"));

            Button browse;
            Panel dirRow = UI.PathRow("目录:", out _dir, out browse, 60);
            browse.Click += delegate
            {
                string p = UI.PickFolder(this, _dir.Text);
                if (p != null) _dir.Text = p;
            };

            // ── 选项 ──
            GroupBox opt = new GroupBox();
            opt.Text = " 匿名化选项 ";
            opt.Height = 124;
            opt.Padding = new Padding(10, 6, 10, 6);

            // Locations are absolute pixels inside the 124-high group box; rows sit at y 22, 46,
            // 70 and 94, and the overlay box shares the birth-date row at x 560.
            _cbPseudo = Chk("患者姓名和 ID 改为化名（同一患者始终同一化名）", true, 8, 22);
            Label pre = new Label(); pre.Text = "前缀:"; pre.AutoSize = true; pre.Location = new Point(462, 24);
            _prefix = new TextBox(); _prefix.Text = "ANON"; _prefix.Width = 70; _prefix.Location = new Point(498, 21);

            _cbBirth = Chk("出生日期只保留年份（1985xxxx → 19850101）", true, 8, 46);
            _cbUid = Chk("重新生成 Study / Series / SOP UID（同一检查保持一致）", true, 8, 70);
            _cbPriv = Chk("删除全部私有标签（奇数组号，可能包含姓名、病历号等信息）", true, 8, 94);
            _cbOverlay = Chk("删除叠加层和曲线数据", false, 560, 46);

            opt.Controls.AddRange(new Control[] { _cbPseudo, pre, _prefix, _cbBirth, _cbUid, _cbPriv, _cbOverlay });

            Panel cfgRow = new Panel();
            cfgRow.Height = 132;
            cfgRow.Padding = new Padding(20, 4, 20, 4);
            opt.Dock = DockStyle.Fill;
            cfgRow.Controls.Add(opt);

            // ── 标签编辑 ──
            GroupBox tgrp = new GroupBox();
            tgrp.Text = " 要清理的标签（逐条选择操作：清空 / 删除 / 不操作，也可自行添加） ";
            tgrp.Padding = new Padding(8, 4, 8, 8);
            tgrp.Dock = DockStyle.Fill;

            _tags = new DataGridView();
            _tags.Dock = DockStyle.Fill;
            _tags.AllowUserToResizeRows = false;
            _tags.RowHeadersVisible = false;               // 规范的表格不需要左侧行标题列
            _tags.BackgroundColor = Color.White;
            _tags.SelectionMode = DataGridViewSelectionMode.CellSelect;   // 只选中单元格，清晰

            DataGridViewTextBoxColumn cTag = new DataGridViewTextBoxColumn();
            cTag.HeaderText = "标签"; cTag.Name = "tag"; cTag.Width = 110;
            DataGridViewTextBoxColumn cName = new DataGridViewTextBoxColumn();
            cName.HeaderText = "中文名称"; cName.Name = "name"; cName.Width = 200; cName.ReadOnly = true;
            cName.DefaultCellStyle.BackColor = Color.FromArgb(244, 244, 244);   // 只读列：灰底
            DataGridViewTextBoxColumn cEng = new DataGridViewTextBoxColumn();
            cEng.HeaderText = "英文名称"; cEng.Name = "eng"; cEng.ReadOnly = true;
            cEng.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;            // 占满剩余宽度
            cEng.DefaultCellStyle.BackColor = Color.FromArgb(244, 244, 244);
            DataGridViewComboBoxColumn cAct = new DataGridViewComboBoxColumn();
            cAct.HeaderText = "操作"; cAct.Name = "act"; cAct.Width = 80;
            cAct.Items.AddRange(new object[] { "清空", "删除", "不操作" });
            cAct.FlatStyle = FlatStyle.Flat;                                    // 扁平下拉框，契合灰色主题

            _tags.Columns.AddRange(new DataGridViewColumn[] { cTag, cName, cEng, cAct });

            // Normalizes typed tag text and fills the name columns once the user leaves a tag
            // cell.
            _tags.CellEndEdit += TagsCellEndEdit;
            // A row the user starts in the grid's new-row slot gets the blank action, the same
            // default CollectOptions assumes for an empty action cell.
            _tags.DefaultValuesNeeded += delegate(object s, DataGridViewRowEventArgs e)
            {
                e.Row.Cells["act"].Value = "清空";
            };
            // Cancelling suppresses the grid's default error dialog, for example when a combo cell
            // holds text that is not one of its three items.
            _tags.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.Cancel = true; };
            // Commits a combo choice as soon as it changes instead of when the cell loses focus,
            // so SetAll and CollectOptions see the picked value at once.
            _tags.CurrentCellDirtyStateChanged += delegate
            {
                if (_tags.IsCurrentCellDirty && _tags.CurrentCell is DataGridViewComboBoxCell)
                    _tags.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // Must be assigned before LoadDefaultTagRows, which iterates it.
            _allRules = AnonOptions.DefaultTagRules();
            LoadDefaultTagRows();
            tgrp.Controls.Add(_tags);

            Panel tagRow = new Panel();
            tagRow.Padding = new Padding(20, 4, 20, 4);
            tagRow.Controls.Add(tgrp);

            // ── 行操作按钮 ──
            Panel act = UI.Row(34);
            FlowLayoutPanel actLeft = new FlowLayoutPanel();
            actLeft.Dock = DockStyle.Fill;
            actLeft.WrapContents = false;
            Button all = UI.Btn("全部清理", SystemColors.Control, 80);
            Button none = UI.Btn("全部不操作", SystemColors.Control, 90);
            Button def = UI.Btn("恢复推荐", SystemColors.Control, 85);
            Button add = UI.Btn("添加行", SystemColors.Control, 75);
            Button del = UI.Btn("删除行", SystemColors.Control, 75);
            all.Click += delegate { SetAll(true); };
            none.Click += delegate { SetAll(false); };
            def.Click += delegate { LoadDefaultTagRows(); };
            add.Click += delegate { _tags.Rows.Add(); };
            del.Click += delegate
            {
                // 去重（一整行可能选中多个单元格），确保不会因重复 Remove 异常
                List<DataGridViewRow> rows = new List<DataGridViewRow>();
                // The uncommitted new row is skipped because the grid refuses to remove it.
                foreach (DataGridViewCell cell in _tags.SelectedCells)
                    if (!cell.OwningRow.IsNewRow && !rows.Contains(cell.OwningRow)) rows.Add(cell.OwningRow);
                foreach (DataGridViewRow r in rows) _tags.Rows.Remove(r);
            };
            Label threadsLbl = new Label(); threadsLbl.Text = "线程:"; threadsLbl.AutoSize = true;
            threadsLbl.Margin = new Padding(30, 8, 2, 0);
            _threads = new NumericUpDown();
            _threads.Minimum = 1; _threads.Maximum = 64;
            // Defaults to the processor count clamped to 1..64, e.g. 8 cores give 8 and 128 give
            // 64.
            _threads.Value = Math.Max(1, Math.Min(64, Environment.ProcessorCount));
            _threads.Width = 50;

            actLeft.Controls.AddRange(new Control[] { all, none, def, add, del, threadsLbl, _threads });
            act.Controls.Add(actLeft);

            // ── 操作 + 进度 ──
            Panel run = UI.Row(48);
            FlowLayoutPanel runLeft = new FlowLayoutPanel();
            runLeft.Dock = DockStyle.Fill;
            Button preview = UI.Btn("试运行预览", UI.OkColor, 140);
            preview.Height = 36;
            // Runs nothing here; the owner of the event decides what the preview does.
            preview.Click += delegate { if (PreviewRequested != null) PreviewRequested(); };
            _run = UI.Btn("开始匿名化", UI.RunColor, 140);
            _run.Height = 36;
            _stop = UI.Btn("停止", UI.StopColor, 140);
            _stop.Height = 36;
            _stop.Enabled = false;
            _run.Click += delegate { Start(); };
            _stop.Click += delegate { Stop(); };
            runLeft.Controls.Add(preview);
            runLeft.Controls.Add(_run);
            runLeft.Controls.Add(_stop);
            run.Controls.Add(runLeft);

            Panel prow = UI.Row(26);
            _bar = new ProgressBar(); _bar.Dock = DockStyle.Fill;
            prow.Controls.Add(_bar);
            Panel srow = UI.Row(24);
            _status = new Label(); _status.Text = "就绪"; _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleCenter;
            srow.Controls.Add(_status);

            Panel frow = UI.Row(44);
            FlowLayoutPanel filterFlow = new FlowLayoutPanel();
            filterFlow.Dock = DockStyle.Fill;
            filterFlow.WrapContents = false;
            filterFlow.FlowDirection = FlowDirection.LeftToRight;
            Label flbl = new Label(); flbl.Text = "文件过滤:"; flbl.AutoSize = true;
            flbl.Margin = new Padding(0, 11, 2, 0);
            _filter = new ComboBox();
            _filter.DropDownStyle = ComboBoxStyle.DropDown;
            _filter.Items.AddRange(new object[] { "*.*", "*.dcm", "*.ima", "*.dic", "IMG*" });
            _filter.SelectedIndex = 0;
            _filter.Width = 85;
            _filter.Margin = new Padding(0, 7, 0, 4);
            Label note = new Label();
            note.Text = "（始终递归全部子文件夹，非 DICOM 文件将自动跳过）";
            note.ForeColor = Color.Gray; note.AutoSize = true; note.Margin = new Padding(16, 11, 0, 0);
            filterFlow.Controls.AddRange(new Control[] { flbl, _filter, note });
            frow.Controls.Add(filterFlow);

            UI.Compose(this, new Control[] { head, dirRow, frow, cfgRow }, tagRow,
                       new Control[] { act, run, prow, srow });
        }

        static CheckBox Chk(string text, bool on, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text; c.Checked = on; c.AutoSize = true; c.Location = new Point(x, y);
            return c;
        }

        // ── 标签编辑表：按预设重建 / 读回 ──

        void LoadDefaultTagRows()
        {
            // Clears every row, including ones the user added, then writes one row per default
            // rule.
            _tags.Rows.Clear();
            foreach (AnonTagRule r in _allRules)
            {
                int i = _tags.Rows.Add();
                DataGridViewRow row = _tags.Rows[i];
                row.Cells["tag"].Value = Util.TagToString(r.Tag);
                // 词典名后附上预设里括号中的注解
                string cn = DicomDict.NameFor(r.Tag);
                // Appends the label's text from its first full-width opening parenthesis onward to
                // the dictionary name; a label without one adds nothing.
                int paren = r.Label.IndexOf('（');
                if (paren >= 0) cn += r.Label.Substring(paren);
                row.Cells["name"].Value = cn;
                row.Cells["eng"].Value = DicomDict.KeywordFor(r.Tag);
                // The action text has to match one of the combo items, otherwise the cell value is
                // rejected and the silenced DataError hides it.
                row.Cells["act"].Value = TagRule.ActionName(r.Action);
            }
        }

        void TagsCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Header edits have a negative row index, and only the tag column triggers a lookup.
            if (e.RowIndex < 0) return;
            if (_tags.Columns[e.ColumnIndex].Name != "tag") return;
            DataGridViewRow row = _tags.Rows[e.RowIndex];
            string txt = row.Cells["tag"].Value == null ? "" : row.Cells["tag"].Value.ToString();
            uint t;
            // A parsed tag is rewritten in canonical form and both name cells are replaced from
            // the dictionary, which drops any annotation added by LoadDefaultTagRows.
            if (Util.TryParseTag(txt, out t))
            {
                row.Cells["tag"].Value = Util.TagToString(t);
                row.Cells["name"].Value = DicomDict.NameFor(t);
                row.Cells["eng"].Value = DicomDict.KeywordFor(t);
                row.Cells["tag"].ErrorText = "";
            }
            else if (txt.Length > 0)
            {
                row.Cells["name"].Value = "";
                row.Cells["eng"].Value = "";
                row.Cells["tag"].ErrorText = "标签格式无效，正确格式例如 (0010,0010)";
            }
        }

        /// <summary>
        /// With on false, every row becomes no-action. With on true, only no-action and insert rows
        /// become blank, so rows already set to delete stay delete.
        /// </summary>
        void SetAll(bool on)
        {
            foreach (DataGridViewRow row in _tags.Rows)
            {
                if (row.IsNewRow) continue;
                DataGridViewCell c = row.Cells["act"];
                if (!on) { c.Value = "不操作"; continue; }
                RuleAction a = TagRule.ParseAction(c.Value == null ? "" : c.Value.ToString());
                if (a == RuleAction.None || a == RuleAction.Insert) c.Value = "清空";
            }
            // Refreshes the cell currently in edit mode so it shows the new value.
            _tags.RefreshEdit();
        }

        // ── 组装 AnonOptions ──

        public AnonOptions CollectOptions()
        {
            // Builds the options solely from the current controls, with no cached state, so
            // calling it repeatedly is harmless.
            AnonOptions o = new AnonOptions();
            o.PseudoPatient = _cbPseudo.Checked;
            // A blank or whitespace-only prefix falls back to "ANON"; otherwise the trimmed text
            // is used.
            o.Prefix = string.IsNullOrEmpty(_prefix.Text.Trim()) ? "ANON" : _prefix.Text.Trim();
            o.BirthYearOnly = _cbBirth.Checked;
            o.RegenerateUids = _cbUid.Checked;
            o.RemovePrivate = _cbPriv.Checked;
            o.RemoveOverlayCurve = _cbOverlay.Checked;

            o.TagRules = new List<AnonTagRule>();
            foreach (DataGridViewRow row in _tags.Rows)
            {
                if (row.IsNewRow) continue;
                object tv = row.Cells["tag"].Value;
                string txt = tv == null ? "" : tv.ToString().Trim();
                // Empty and unparsable tag cells are skipped silently; the red error mark is the
                // only feedback the user gets.
                if (txt.Length == 0) continue;
                uint t;
                if (!Util.TryParseTag(txt, out t)) continue;
                object av = row.Cells["act"].Value;
                // An empty action cell is treated as blank, and no-action rows are left out of the
                // rule list.
                RuleAction a = TagRule.ParseAction(av == null ? "清空" : av.ToString());
                if (a == RuleAction.None) continue;
                if (a == RuleAction.Insert) a = RuleAction.Blank;   // 匿名化不支持写入
                object nv = row.Cells["name"].Value;
                // The displayed name, annotation included, becomes the rule label; only a null
                // cell falls back to the dictionary name.
                o.TagRules.Add(new AnonTagRule(t, a, nv == null ? DicomDict.NameFor(t) : nv.ToString()));
            }
            return o;
        }

        void Start()
        {
            // Checked first, before any options are gathered or a dialog appears.
            if (!Directory.Exists(_dir.Text))
            {
                MessageBox.Show("请先选择一个存在的目录。", "提示");
                return;
            }
            // Collected before the confirmation so the rule count in the dialog is the one the run
            // will use.
            AnonOptions anon = CollectOptions();

            // —— 不可逆操作：二次确认 ——
            string msg = "即将对以下目录中的原始文件直接匿名化（不留备份）：\n\n" + _dir.Text +
                         "\n\n将清理 " + anon.TagRules.Count + " 类标签" +
                         (anon.RegenerateUids ? "，并重新生成 UID" : "") +
                         (anon.RemovePrivate ? "，删除私有标签" : "") +
                         "。\n\n匿名化不可逆，确定继续吗？";
            // Any answer other than OK returns with nothing started and the buttons unchanged.
            if (MessageBox.Show(msg, "确认匿名化", MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Warning) != DialogResult.OK) return;

            RunOptions ro = new RunOptions();
            ro.Root = _dir.Text;
            // An empty filter becomes "*.*", which matches every file.
            ro.Filter = string.IsNullOrEmpty(_filter.Text) ? "*.*" : _filter.Text;
            ro.Threads = (int)_threads.Value;
            ro.Anon = anon;

            _log("————— 开始匿名化 —————");
            _log("  清理标签 " + anon.TagRules.Count + " 类；前缀 " + anon.Prefix +
                 "；出生日期" + (anon.BirthYearOnly ? "只留年份" : "不动") +
                 "；UID " + (anon.RegenerateUids ? "重新生成" : "保留") +
                 "；私有标签 " + (anon.RemovePrivate ? "删除" : "保留"));

            _cts = new CancellationTokenSource();
            _run.Enabled = false;
            _stop.Enabled = true;
            // A total of 1 keeps the bar at 0 of 1 until the first callback reports real numbers.
            _done = 0; _total = 1;
            _tick.Start();
            // Taken into a local so the worker and StartNew use this run's token even if _cts is
            // replaced later.
            CancellationToken ct = _cts.Token;

            // Passing ct to StartNew means a cancel before the task starts leaves it canceled
            // without ever calling Runner.Run.
            Task.Factory.StartNew(delegate
            {
                return Runner.Run(ro, _log, delegate(int d, int t) { _done = d; _total = t; }, ct);
            }, ct).ContinueWith(delegate(Task<RunStats> t)
            {
                Action done = delegate
                {
                    _tick.Stop();
                    _run.Enabled = true;
                    _stop.Enabled = false;
                    // A run that returns normally after Stop is not counted as cancelled; it falls
                    // through and reports its stats.
                    if (t.IsCanceled) { _log("已取消。"); _status.Text = "已取消"; return; }
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException so the log shows the
                        // underlying message.
                        _log("[错误] " + t.Exception.GetBaseException().Message);
                        _status.Text = "出错";
                        return;
                    }
                    RunStats s = t.Result;
                    // The final bar is sized from the scanned count rather than from the last
                    // callback values.
                    _bar.Maximum = Math.Max(1, s.Scanned);
                    _bar.Value = _bar.Maximum;
                    _log("————— 匿名化完成：扫描 " + s.Scanned + " 个文件，DICOM " + s.Dicom +
                         " 个，处理 " + s.Modified + " 个，跳过非 DICOM " + s.Skipped + " 个，失败 " + s.Failed + " 个 —————");
                    _status.Text = "已匿名化 " + s.Modified + " 个文件";
                };
                // Once the handle exists, the UI update is posted to the UI thread; otherwise done
                // runs directly on the continuation's thread.
                if (IsHandleCreated) BeginInvoke(done);
                else done();
            });
        }

        /// <summary>
        /// Only signals cancellation; the run button is re-enabled later by Start's continuation,
        /// not here.
        /// </summary>
        void Stop()
        {
            if (_cts != null) { _cts.Cancel(); _log("正在停止…"); }
            _stop.Enabled = false;
        }
    }
}
