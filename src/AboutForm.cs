/*
 * Builds a fixed-size, dark-themed modal About dialog: a title and version line, then five
 * label/value rows laid out by AddRow, then buttons to copy the contact address, open the product
 * page and close. AddRow moves a shared y cursor down 30 pixels per row, so rows sit at 100
 * through 220 and end above the buttons at 262. ShowAbout creates, shows and disposes one instance
 * per call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock
{
    public class AboutForm : Form
    {
        const string Mail = "contact@mail.example";
        const string Author = "示例作者";
        const string SiteUrl = "http://203.0.113.10:8080/traydock/";

        public AboutForm()
        {
            Text = "关于 TrayDock";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(430, 320);
            BackColor = Color.FromArgb(28, 30, 36);
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Label title = new Label { Text = "TrayDock", Font = new Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = Color.FromArgb(235, 238, 245) }; title.SetBounds(26, 20, 240, 40);
            Controls.Add(title);
            Label ver = new Label { Text = "v1.50　桌面收纳面板", ForeColor = Color.FromArgb(150, 158, 175) }; ver.SetBounds(28, 60, 360, 22);
            Controls.Add(ver);

            int y = 100;
            AddRow("软件著作", Author, ref y);
            AddRow("联系方式", Mail, ref y, true);
            AddRow("产品主页", SiteUrl, ref y);
            // The membership text is built once, when the form is constructed, from Member's
            // current values; it does not refresh while the dialog is open.
            AddRow("会员状态", Member.IsVip ? ("已开通 · 还剩 " + Member.DaysLeft + " 天（到期 " + Member.ExpireText + "）") : "未开通（⚙ → 会员与邀请… 免费领取）", ref y);
            AddRow("更新方式", "启动自动检查 / ⚙ 手动检查", ref y);

            Button copy = new Button { Text = "复制邮箱" };
            copy.SetBounds(26, 262, 100, 32);
            copy.FlatStyle = FlatStyle.Flat; copy.FlatAppearance.BorderColor = Color.FromArgb(70, 76, 92);
            copy.ForeColor = Color.FromArgb(220, 226, 240);
            // Any exception from the clipboard or the toast is swallowed, so a busy clipboard
            // cannot crash the dialog.
            copy.Click += delegate { try { Clipboard.SetText(Mail); Toast.ShowMessage("邮箱已复制：" + Mail); } catch { } };
            Controls.Add(copy);

            Button site = new Button { Text = "打开产品主页" };
            site.SetBounds(136, 262, 120, 32);
            site.FlatStyle = FlatStyle.Flat; site.FlatAppearance.BorderColor = Color.FromArgb(70, 76, 92);
            site.ForeColor = Color.FromArgb(220, 226, 240);
            // Starting a bare URL hands it to the shell's default handler; a failure to launch is
            // ignored.
            site.Click += delegate { try { System.Diagnostics.Process.Start(SiteUrl); } catch { } };
            Controls.Add(site);

            Button ok = new Button { Text = "关闭" };
            ok.SetBounds(316, 262, 88, 32);
            ok.BackColor = Color.FromArgb(47, 107, 255); ok.ForeColor = Color.White;
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            // Both Enter and Esc map to the close button, so either one closes the dialog with
            // DialogResult.OK.
            AcceptButton = ok; CancelButton = ok;
        }

        /// <summary>
        /// Puts the key at x 28 and the value at x 116 on row y, then adds 30 to y. AutoEllipsis
        /// cuts long values with an ellipsis instead of wrapping. Copyable rows turn blue, show a
        /// hand cursor and copy on click, but the toast always says the mailbox was copied.
        /// </summary>
        void AddRow(string key, string value, ref int y, bool copyable = false)
        {
            Label lk = new Label { Text = key, ForeColor = Color.FromArgb(140, 148, 165) };
            lk.SetBounds(28, y, 84, 22); Controls.Add(lk);
            Label lv = new Label { Text = value, ForeColor = Color.FromArgb(224, 229, 240) };
            lv.SetBounds(116, y, 290, 22);
            lv.AutoEllipsis = true;
            if (copyable) { lv.ForeColor = Color.FromArgb(120, 176, 255); lv.Cursor = Cursors.Hand; lv.Click += delegate { try { Clipboard.SetText(value); Toast.ShowMessage("邮箱已复制：" + value); } catch { } }; }
            Controls.Add(lv);
            y += 30;
        }

        public static void ShowAbout(IWin32Window owner)
        {
            // The using block disposes the form once the modal loop returns.
            using (AboutForm f = new AboutForm()) f.ShowDialog(owner);
        }
    }
}
