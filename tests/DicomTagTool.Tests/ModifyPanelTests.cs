/*
 * Drives a ModifyPanel inside a shown form to check its rule list: restoring the defaults after
 * the grid is displayed, and saving and loading presets through the file dialogs. Find walks the
 * control tree to locate buttons and inputs by type or text. DoEvents and a timer let the UI
 * process clicks and answer modal dialogs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DicomTagTool.Tests
{
    public class ModifyPanelTests
    {
        /// <summary>
        /// Returns the first control, depth first and starting with c itself, that satisfies p, or
        /// null if none does.
        /// </summary>
        static Control Find(Control c, Func<Control, bool> p) => p(c) ? c : c.Controls.Cast<Control>().Select(x => Find(x, p)).FirstOrDefault(x => x != null);

        // 修改标签：表格显示后点“恢复默认”，第一条规则的标签不被编辑框清掉
        [Fact]
        public void RestoreDefaultsOnShownGridKeepsFirstRuleTag()
        {
            using (var form = new Form { ClientSize = new System.Drawing.Size(1120, 660) })   // 表格太矮时 Mono 设 CurrentCell 会抛异常
            {
                var panel = new ModifyPanel(s => { });
                panel.Dock = DockStyle.Fill;
                form.Controls.Add(panel);
                form.Show();
                // Lets the form finish showing and lay out the grid before the button is clicked.
                Application.DoEvents();

                ((Button)Find(panel, c => c is Button && c.Text == "恢复默认")).PerformClick();
                Application.DoEvents();

                var rules = panel.RulesForPreview();
                // The defaults hold seven rules.
                Assert.Equal(7, rules.Count);
                Assert.Equal(new object[] { Tg.PatientName, RuleAction.Set, "ANONYMIZED" },
                             new object[] { rules[0].Tag, rules[0].Action, rules[0].Value });
            }
        }

        // 预设：值里带分隔符 | 原样载回，标签可带 0x 前缀；预设文件读不了时不清掉现有规则
        [Fact]
        public void PresetKeepsValueWithSeparatorTakesHexPrefixAndUnreadableFileKeepsRules()
        {
            string dir = Dcm.NewDir(), p = Path.Combine(dir, "p.txt");
            using (var form = new Form { ClientSize = new System.Drawing.Size(1120, 660) })
            using (var accept = new Timer { Interval = 200 })
            {
                var panel = new ModifyPanel(s => { }) { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                form.Show();
                // A modal file dialog blocks PerformClick, so this timer fires inside the dialog's
                // message loop. It fills the editable combo box with p and confirms.
                accept.Tick += delegate   // 在文件对话框里填上 p 并确定
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                    {
                        Find(box, c => c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text = p;
                        box.AcceptButton.PerformClick();
                    }
                };
                accept.Start();
                void Click(string text) => ((Button)Find(panel, c => c is Button && c.Text == text)).PerformClick();

                // Added after the seven defaults, this becomes rule index 7; the line appended
                // below becomes index 8.
                panel.AddRule(Tg.PatientName, RuleAction.Set, "A|B");
                Click("保存预设");
                // A hand-written preset line with a 0x-prefixed group and element and an empty
                // value.
                File.AppendAllText(p, "0x0010,0x0020|清空|\r\n");
                Click("载入预设");
                var rules = panel.RulesForPreview();
                Assert.Equal(9, rules.Count);
                Assert.Equal("A|B", rules[7].Value);
                Assert.Equal(new object[] { Tg.PatientID, RuleAction.Blank }, new object[] { rules[8].Tag, rules[8].Action });

                // An exclusive lock makes loading throw IOException. The count stays 9, so a
                // failed load keeps the current rules.
                using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None))   // 预设文件被占用
                    Assert.Throws<IOException>(() => Click("载入预设"));
                Assert.Equal(9, panel.RulesForPreview().Count);
            }
            Directory.Delete(dir, true);
        }
    }
}
