/*
 * Checks start-up and settings. It covers the main window's tabs, status text and start log, the
 * registration check refusing empty or malformed codes, and how Ini replaces, adds and reads keys.
 * Tests here write the real ini file and build forms, which is why the assembly attribute below
 * applies to every test class in the assembly.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// 界面测试与写 ini 的测试不并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DicomTagTool.Tests
{
    public class StartTests
    {
        // 启动：主窗口（在注册检查之后）有三个标签页、字典条数和两行启动日志
        [Fact]
        public void MainWindowShowsThreeTabsDictionaryCountAndStartLog()
        {
            // Only constructing MainForm, without showing it, already fills the tabs, the status
            // strip and the log.
            using (var form = new MainForm())
            {
                TabControl tabs = form.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "修改标签", "DICOM 匿名化", "查看标签" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                StatusStrip ss = form.Controls.OfType<StatusStrip>().Single();
                Assert.Equal("内置 DICOM 字典 " + DicomDict.Count + " 条", ss.Items[0].Text);
                // Reads the log text from LogPanel's single inner TextBox.
                string log = form.Controls.OfType<LogPanel>().Single().Controls.OfType<TextBox>().Single().Text;
                Assert.Contains("DICOM TAG 工具已启动。内置字典 " + DicomDict.Count + " 条标签。", log);
                Assert.Contains("提示：本工具直接覆盖原始文件且不留备份。", log);
            }
        }

        [Fact]
        public void WrongOrEmptyRegistrationCodeIsRefused()
        {
            Assert.False(Lic.IsRegistered());
            Assert.False(Lic.IsValid(Lic.MachineCode, ""));
            Assert.False(Lic.IsValid(Lic.MachineCode, "0000-0000"));
            // A non-numeric machine code is refused as well.
            Assert.False(Lic.IsValid("不是数字", "12345678"));
        }

        [Fact]
        public void IniSetReplacesKeyKeepsOtherLinesAndAddsSectionGetIgnoresCase()
        {
            string p = Ini.PrimaryPath();
            // The real ini file is saved here and restored, or deleted if it did not exist, in
            // finally.
            string backup = File.Exists(p) ? File.ReadAllText(p) : null;
            try
            {
                File.WriteAllText(p, "; 注释\r\n[License]\r\nMachineCode=1\r\nRegDate=x\r\n[Other]\r\nMachineCode=keep\r\n");
                string saved, err;
                // Section and key names match regardless of case. The existing key keeps its place
                // but takes the caller's spelling, and a new key is appended at the end of its
                // section, before the next header.
                Assert.True(Ini.Set("license", new[] { "machinecode", "NewKey" }, new[] { "2", "v" }, out saved, out err));
                Assert.Equal(p, saved);
                // A missing section is added at the end of the file after a blank line.
                Assert.True(Ini.Set("Extra", new[] { "A" }, new[] { "b" }, out saved, out err));
                Assert.Equal(new[] { "; 注释", "[License]", "machinecode=2", "RegDate=x", "NewKey=v",
                                     "[Other]", "MachineCode=keep", "", "[Extra]", "A=b" }, File.ReadAllLines(p));
                Assert.Equal("2", Ini.Get("LICENSE", "MACHINECODE"));
                Assert.Equal("keep", Ini.Get("other", "machinecode"));
                // A key that is missing from an existing section returns null.
                Assert.Null(Ini.Get("License", "RegCode"));
            }
            finally
            {
                if (backup == null) File.Delete(p); else File.WriteAllText(p, backup);
            }
        }
    }
}
