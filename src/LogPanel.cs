/*
 * Shows the run log in a read-only, vertically scrolling box that fills a padded panel. Log puts
 * the local time before each line and scrolls to the end. When it is called off the UI thread, it
 * posts itself back with BeginInvoke, so the append always runs on the control's own thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DicomTagTool
{
    /// <summary>主窗口下方的运行日志：每行带时间，后台线程的调用转到界面线程</summary>
    internal class LogPanel : Panel
    {
        private readonly TextBox _box;

        public LogPanel()
        {
            Padding = new Padding(20, 4, 20, 6);
            _box = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Dock = DockStyle.Fill
            };
            Controls.Add(_box);
        }

        public void Log(string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), text); return; }
            _box.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine);
            _box.ScrollToCaret();
        }
    }
}
