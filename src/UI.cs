/*
 * Builds the padded rows, labels and colored buttons the tabs share, and stacks them in a host
 * panel through docking. Plain rows and path rows use the same 20-pixel side padding, so their
 * edges line up. Compose depends on WinForms dock order, where the child added last docks first,
 * to put the top rows above, the bottom rows below, and the fill control in the space between.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DicomTagTool
{
    /// <summary>各标签页共用的界面部件：固定高度的行、标题、目录行、按钮和整页布局</summary>
    internal static class UI
    {
        public static readonly Color OkColor = Color.FromArgb(0xD8, 0xF0, 0xD8);     // 预览、保存
        public static readonly Color RunColor = Color.FromArgb(0xD6, 0xE6, 0xFA);    // 开始、扫描
        public static readonly Color StopColor = Color.FromArgb(0xFA, 0xDC, 0xDC);   // 停止

        /// <summary>固定高度的一行；左右边距与中间区域的 Padding(20, 4, 20, 4) 对齐</summary>
        public static Panel Row(int height)
        {
            return new Panel { Height = height, Padding = new Padding(20, 0, 20, 0) };
        }

        public static Label Title(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei", 12f, FontStyle.Bold)
            };
        }

        /// <summary>“标签 + 路径输入框 + 浏览按钮”一行</summary>
        public static Panel PathRow(string label, out TextBox box, out Button browse, int labelWidth)
        {
            Panel row = Row(38);
            // Replaces the row's padding to add 6 pixels at the top and 4 at the bottom inside the
            // 38-pixel row.
            row.Padding = new Padding(20, 6, 20, 4);
            box = new TextBox { Dock = DockStyle.Fill };
            browse = Btn("浏览…", SystemColors.Control, 80);
            browse.Dock = DockStyle.Right;
            Label lbl = new Label { Text = label, Width = labelWidth, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft };
            row.Controls.Add(box);          // 后加的先停靠：输入框占剩余宽度
            row.Controls.Add(browse);
            row.Controls.Add(lbl);
            return row;
        }

        /// <summary>选择目录；start 存在时从那里开始。取消返回 null</summary>
        public static string PickFolder(Control owner, string start)
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                // A missing or empty start leaves the dialog on its default folder.
                if (!string.IsNullOrEmpty(start) && Directory.Exists(start)) d.SelectedPath = start;
                return d.ShowDialog(owner) == DialogResult.OK ? d.SelectedPath : null;
            }
        }

        public static Button Btn(string text, Color back, int width)
        {
            Button b = new Button { Text = text, Width = width, Height = 28, BackColor = back };
            // Visual styles stay on only for the plain system color; any other back color turns
            // them off so that BackColor is actually drawn.
            b.UseVisualStyleBackColor = back == SystemColors.Control;
            return b;
        }

        /// <summary>top 从上往下依次排，bottom 按给定顺序排在底部，fill 占中间剩余部分</summary>
        public static void Compose(Panel host, Control[] top, Control fill, Control[] bottom)
        {
            // 先给中间区域留出高度：停靠前表格太矮时 Mono 下设置 CurrentCell 会抛异常
            int rows = 0;
            foreach (Control c in top) rows += c.Height;
            foreach (Control c in bottom) rows += c.Height;
            // Example: two 38-pixel top rows and one 40-pixel bottom row give 116 + 300 = 416. The
            // 300 is the room left for the fill control before docking.
            host.Height = rows + 300;

            fill.Dock = DockStyle.Fill;
            host.Controls.Add(fill);        // 下标最小的最后停靠
            // Each bottom control docks before the ones added earlier, so the last entry sits
            // against the bottom edge and bottom[0] sits highest in the bottom group.
            foreach (Control c in bottom)
            {
                c.Dock = DockStyle.Bottom;
                host.Controls.Add(c);
            }
            // Top controls are added in reverse, so top[0] is added last, docks first, and ends up
            // at the very top.
            for (int i = top.Length - 1; i >= 0; i--)
            {
                top[i].Dock = DockStyle.Top;
                host.Controls.Add(top[i]);
            }
        }
    }
}
