/*
 * Modal registration dialog that shows the machine code read-only with a copy button and takes a
 * code that the user types or pastes. Registering reduces the input to digits, checks it against
 * the machine code given by the caller, saves it through Lic.Save and closes with OK. The quit
 * button closes with Cancel, which Program treats as exit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DicomTagTool
{
    internal class RegisterForm : Form
    {
        /// <summary>
        /// Machine code from the caller; copying and validation use this value, not the read-only
        /// text box.
        /// </summary>
        private readonly string _mc;
        private readonly TextBox _code;

        public RegisterForm(string machineCode)
        {
            _mc = machineCode;
            Text = "九枢医学影像 - DICOM TAG 工具  软件注册";
            Icon = MainForm.AppIcon();
            Font = new Font("Microsoft YaHei", 9f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(468, 218);

            Label tip = new Label();
            tip.Text = "本软件需注册后使用。请将下方【机器码】发送给九枢医学影像，收到【注册码】后填入并点击“注册”。注册码与本机绑定，换机需重新申请。";
            tip.SetBounds(18, 14, 432, 42);

            Label l1 = new Label();
            l1.Text = "机器码";
            l1.SetBounds(18, 74, 56, 24);
            l1.TextAlign = ContentAlignment.MiddleLeft;
            TextBox tb = new TextBox();
            tb.Text = machineCode;
            tb.ReadOnly = true;
            tb.Font = new Font("Consolas", 15f, FontStyle.Bold);
            tb.TextAlign = HorizontalAlignment.Center;
            tb.SetBounds(80, 70, 260, 32);
            tb.BackColor = SystemColors.Window;
            Button copy = new Button();
            copy.Text = "复制";
            copy.SetBounds(352, 70, 96, 32);
            copy.Click += delegate {
                try { Clipboard.SetText(_mc); copy.Text = "已复制"; }
                catch { MessageBox.Show(this, "复制失败，请手动选中机器码复制。", "提示"); }
            };

            Label l2 = new Label();
            l2.Text = "注册码";
            l2.SetBounds(18, 122, 56, 24);
            l2.TextAlign = ContentAlignment.MiddleLeft;
            _code = new TextBox();
            _code.Font = new Font("Consolas", 15f, FontStyle.Bold);
            _code.TextAlign = HorizontalAlignment.Center;
            // Up to 32 characters leaves room for separators typed between the digits, which are
            // stripped before validation.
            _code.MaxLength = 32;
            _code.SetBounds(80, 118, 260, 32);
            Button paste = new Button();
            paste.Text = "粘贴";
            paste.SetBounds(352, 118, 96, 32);
            paste.Click += delegate {
                // Pasted text is reduced to digits right away. Clipboard errors are ignored, and
                // focus still moves to the end of the box.
                try { if (Clipboard.ContainsText()) _code.Text = Lic.Normalize(Clipboard.GetText()); }
                catch { }
                _code.Focus();
                _code.SelectionStart = _code.TextLength;
            };

            Button reg = new Button();
            reg.Text = "注册";
            reg.SetBounds(232, 166, 104, 34);
            reg.Click += new EventHandler(DoRegister);
            Button quit = new Button();
            quit.Text = "退出";
            quit.SetBounds(344, 166, 104, 34);
            // A button with a DialogResult closes the modal dialog with Cancel without a Click
            // handler.
            quit.DialogResult = DialogResult.Cancel;

            Controls.Add(tip);
            Controls.Add(l1); Controls.Add(tb); Controls.Add(copy);
            Controls.Add(l2); Controls.Add(_code); Controls.Add(paste);
            Controls.Add(reg); Controls.Add(quit);
            // Enter triggers registration and Esc quits.
            AcceptButton = reg;
            CancelButton = quit;
            ActiveControl = _code;
        }

        private void DoRegister(object sender, EventArgs e)
        {
            string code = Lic.Normalize(_code.Text);
            // Input with no digits at all is stopped here with a prompt instead of a mismatch
            // warning.
            if (code.Length == 0) { MessageBox.Show(this, "请输入注册码。", "提示"); _code.Focus(); return; }
            if (!Lic.IsValid(_mc, code))
            {
                // Repeating the machine code in the warning lets the user check which machine the
                // code must match.
                MessageBox.Show(this, "注册码不正确，请核对后重新输入。\r\n\r\n本机机器码：" + _mc, "注册失败",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _code.SelectAll(); _code.Focus();
                return;
            }
            string where, err;
            if (!Lic.Save(_mc, code, out where, out err))
            {
                MessageBox.Show(this, "注册码正确，但注册信息保存失败，下次启动仍需重新注册。\r\n\r\n原因：" + err, "保存失败",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // A correct but unsaved code still closes with OK, so this session runs while the
                // next launch shows the dialog again.
                DialogResult = DialogResult.OK; // still allow this session
                return;
            }
            MessageBox.Show(this, "注册成功，感谢您的支持。", "注册成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
        }
    }
}
