using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DicomTagTool.Tests
{
    public class ModifyPanelTests
    {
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
                Application.DoEvents();

                Control Find(Control c) => c is Button && c.Text == "恢复默认" ? c
                    : c.Controls.Cast<Control>().Select(Find).FirstOrDefault(x => x != null);
                ((Button)Find(panel)).PerformClick();
                Application.DoEvents();

                var rules = panel.RulesForPreview();
                Assert.Equal(7, rules.Count);
                Assert.Equal(new object[] { Tg.PatientName, RuleAction.Set, "ANONYMIZED" },
                             new object[] { rules[0].Tag, rules[0].Action, rules[0].Value });
            }
        }
    }
}
