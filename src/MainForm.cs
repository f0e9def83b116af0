/*
 * Builds the main window from three tab pages (tag modification, anonymization and tag viewing), a
 * shared log panel and a status strip. The pages hold no references to each other. The constructor
 * links them with delegates and events, so the viewer reads the modify page's rules and UID option
 * and the anonymization page's options when it previews. Preview and add-to-rules requests switch
 * tabs and write a log line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DicomTagTool
{
    internal class MainForm : Form
    {
        public MainForm()
        {
            Text = "九枢医学影像 - DICOM TAG 工具";
            Icon = AppIcon();
            ClientSize = new Size(1440, 810);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei", 9f);
            MinimumSize = new Size(1120, 660);
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // If the default size leaves less than 40 px across or 60 px down in the working area
            // of the screen under the cursor, the width shrinks to fit but not below 1120, and the
            // height becomes 9/16 of the width. E.g. a 1366×728 work area gives w = 1326 and a
            // height of 745.
            if (ClientSize.Width > wa.Width - 40 || ClientSize.Height > wa.Height - 60)
            {
                int w = Math.Max(1120, Math.Min(ClientSize.Width, wa.Width - 40));
                ClientSize = new Size(w, w * 9 / 16);
            }

            LogPanel log = new LogPanel();
            log.Height = 160;
            // Each panel gets the log panel's Log method as its output sink.
            ModifyPanel modify = new ModifyPanel(log.Log);
            AnonPanel anon = new AnonPanel(log.Log);
            ViewerPanel viewer = new ViewerPanel(log.Log);

            TabControl tabs = new TabControl();
            tabs.Padding = new Point(20, 5);          // gives the tab text breathing room (taller header)
            TabPage modifyTab = new TabPage("修改标签");
            modifyTab.Controls.Add(modify); modify.Dock = DockStyle.Fill;
            TabPage anonTab = new TabPage("DICOM 匿名化");
            anonTab.Controls.Add(anon); anon.Dock = DockStyle.Fill;
            TabPage viewerTab = new TabPage("查看标签");
            viewerTab.Controls.Add(viewer); viewer.Dock = DockStyle.Fill;
            tabs.TabPages.AddRange(new TabPage[] { modifyTab, anonTab, viewerTab });

            // Preview on the "查看标签" tab uses exactly the mode/options of the active page.
            viewer.ModifyRulesProvider = modify.RulesForPreview;
            viewer.GinProvider = () => modify.GenerateNewUid;
            viewer.AnonOptionsProvider = anon.CollectOptions;
            modify.PreviewRequested = delegate {
                tabs.SelectedTab = viewerTab;
                // The first argument selects the preview mode: 0 uses the modify page's rules, 1
                // the anonymization settings.
                viewer.StartPreview(0, modify.SelectedDirectory);
                log.Log("已切到【查看标签】页，按【修改标签】页当前规则预览（不写入盘）");
            };
            anon.PreviewRequested = delegate {
                tabs.SelectedTab = viewerTab;
                viewer.StartPreview(1, anon.SelectedDirectory);
                log.Log("已切到【查看标签】页，按【匿名化】页当前设置预览（不写入盘）");
            };
            viewer.AddToRules += delegate(uint tag) {
                // The clicked tag is added as a Set rule with an empty value, then the modify tab
                // is shown for editing.
                modify.AddRule(tag, RuleAction.Set, "");
                tabs.SelectedTab = modifyTab;
                log.Log("已将 " + Util.TagToString(tag) + " " + DicomDict.NameFor(tag) + " 加入规则表");
            };

            StatusStrip ss = new StatusStrip();
            ToolStripStatusLabel dictLabel = new ToolStripStatusLabel();
            dictLabel.Text = "内置 DICOM 字典 " + DicomDict.Count + " 条";
            dictLabel.Spring = true; dictLabel.TextAlign = ContentAlignment.MiddleLeft;
            ToolStripStatusLabel regLabel = new ToolStripStatusLabel();
            regLabel.Text = "九枢医学影像  v1.0   已注册 " + Lic.MachineCode;
            ss.Items.Add(dictLabel); ss.Items.Add(regLabel);

            // Docking is laid out from the last-added control backwards, so the status strip and
            // log take the bottom before the tab control fills what remains.
            Controls.Add(tabs);
            Controls.Add(log);
            Controls.Add(ss);
            tabs.Dock = DockStyle.Fill;
            log.Dock = DockStyle.Bottom;
            log.Log("DICOM TAG 工具已启动。内置字典 " + DicomDict.Count + " 条标签。");
            log.Log("提示：本工具直接覆盖原始文件且不留备份。执行前建议先点【试运行预览】，在【查看标签】页逐个文件核对。");
        }

        public static Icon AppIcon()
        {
            // The icon is embedded as a manifest resource.
            try
            {
                // A null stream, meaning no resource by that name, falls through to the icon of
                // the executable; if that also fails, null is returned.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DicomTagTool.ico"))
                {
                    if (s != null) return new Icon(s);
                }
            }
            catch { }
            // Fallback: the icon embedded in the running exe itself.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
        }
    }
}
