// 诊断信息窗口：等宽只读文本，可一键复制
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock {
    public class DiagForm : Form {
        public DiagForm(string text) {
            Text = "TrayDock 诊断信息";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; MinimizeBox = false;
            ClientSize = new Size(760, 540);
            Font = new Font("Microsoft YaHei UI", 9f);
            var tb = new TextBox {
                Text = text, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font(FontFamily.GenericMonospace, 9.5f), BackColor = Color.White,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            tb.SetBounds(10, 10, 740, 474);
            Controls.Add(tb);
            var copy = new Button { Text = "复制全部", Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            copy.SetBounds(548, 496, 100, 32);
            copy.Click += delegate { try { Clipboard.SetText(text); Toast.ShowMessage("诊断信息已复制"); } catch { } };
            Controls.Add(copy);
            var ok = new Button { Text = "关闭", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            ok.SetBounds(656, 496, 94, 32);
            Controls.Add(ok);
            AcceptButton = ok; CancelButton = ok;
            tb.Select(0, 0);
        }
    }
}
