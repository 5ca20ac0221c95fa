/*
 * Shows a modal dialog that fetches referral details from Member when it loads. It merges invite
 * and reward records into one list sorted newest first, and draws up to three gift tier lines from
 * the same data. The claim button opens GiftClaimForm for the first tier that is qualified but not
 * yet claimed. When that form closes with OK, the detail dialog reloads everything so rows and
 * tier states refresh. Diag is a separate helper that appends or overwrites timestamped lines in a
 * text file beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock {
    public class InviteDetailForm : Form {
        Label _summary, _msg, _qq;
        ListView _lv;
        /// <summary>
        /// Three fixed labels, so at most the first three gift tiers in the data are ever shown.
        /// </summary>
        Label[] _giftLines = new Label[3];
        Button _btnClaim;
        /// <summary>
        /// The last fetched data; Claim reads it, so it only has meaning after Reload has run.
        /// </summary>
        Member.DetailData _data;

        public InviteDetailForm() {
            Text = "邀请明细";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(660, 590);
            BackColor = Color.FromArgb(28, 30, 36);
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Label head = new Label();
            head.Text = "邀请明细"; head.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            head.ForeColor = Color.FromArgb(236, 240, 248); head.SetBounds(22, 14, 260, 30);
            Controls.Add(head);

            _summary = new Label();
            _summary.Text = "正在加载…";
            _summary.ForeColor = Color.FromArgb(150, 190, 235); _summary.SetBounds(22, 46, 616, 22);
            Controls.Add(_summary);

            _lv = new ListView();
            _lv.View = View.Details; _lv.FullRowSelect = true; _lv.MultiSelect = false; _lv.HideSelection = true;
            _lv.SetBounds(22, 76, 616, 250);
            _lv.BackColor = Color.FromArgb(34, 36, 44); _lv.ForeColor = Color.FromArgb(220, 226, 240);
            _lv.BorderStyle = BorderStyle.FixedSingle;
            _lv.Columns.Add("时间", 150); _lv.Columns.Add("事项", 190); _lv.Columns.Add("被邀请人 / 档位", 200); _lv.Columns.Add("天数", 60);
            Controls.Add(_lv);

            Label gifts = new Label();
            gifts.Text = "实物奖励（包邮，名额与实物以官网公布为准）"; gifts.ForeColor = Color.FromArgb(236, 186, 120);
            gifts.SetBounds(22, 338, 500, 22); Controls.Add(gifts);
            for (int i = 0; i < 3; i++) {
                _giftLines[i] = new Label();
                _giftLines[i].Text = "";
                _giftLines[i].ForeColor = Color.FromArgb(170, 178, 196);
                _giftLines[i].SetBounds(30, 366 + i * 24, 600, 22);
                Controls.Add(_giftLines[i]);
            }
            _btnClaim = new Button();
            _btnClaim.Text = "申请实物邮寄"; _btnClaim.SetBounds(22, 444, 130, 30);
            _btnClaim.FlatStyle = FlatStyle.Flat; _btnClaim.FlatAppearance.BorderColor = Color.FromArgb(70, 76, 92);
            // Starts disabled; Reload enables it only when a shown tier is qualified and not yet
            // claimed.
            _btnClaim.ForeColor = Color.FromArgb(225, 230, 242); _btnClaim.Enabled = false;
            _btnClaim.Click += delegate { Claim(); };
            Controls.Add(_btnClaim);
            _msg = new Label(); _msg.Text = "";
            _msg.ForeColor = Color.FromArgb(230, 180, 120); _msg.SetBounds(166, 448, 470, 24); Controls.Add(_msg);

            _qq = new Label();
            _qq.Text = "达标后请联系客服 QQ：123456789（点这里复制）";
            _qq.ForeColor = Color.FromArgb(150, 200, 255);
            _qq.Cursor = Cursors.Hand; _qq.SetBounds(22, 480, 616, 22);
            _qq.Click += delegate {
                // Clipboard access can throw while another process holds the clipboard; the
                // failure is swallowed and the message label stays as it was.
                try { Clipboard.SetText("123456789"); _msg.Text = "客服 QQ 已复制"; } catch { }
            };
            Controls.Add(_qq);
            Button close = new Button();
            close.Text = "关闭"; close.SetBounds(522, 540, 116, 34);
            close.BackColor = Color.FromArgb(47, 107, 255); close.ForeColor = Color.White;
            close.FlatStyle = FlatStyle.Flat; close.FlatAppearance.BorderSize = 0;
            // The same button is both Accept and Cancel, so Enter and Esc both close the dialog
            // with OK.
            close.DialogResult = DialogResult.OK; Controls.Add(close);
            AcceptButton = close; CancelButton = close;

            // Data is fetched on Load rather than in the constructor, so every label and the list
            // already exist when Reload writes into them.
            Load += delegate { Reload(); };
        }

        /// <summary>
        /// Rebuilds every view from a fresh Member.Detail call; it runs on Load and again after a
        /// successful claim, which is why the list is cleared before it is refilled.
        /// </summary>
        void Reload() {
            string err;
            _data = Member.Detail(out err);
            // On failure only the claim button is touched: it is disabled, because Claim needs the
            // data; the list keeps whatever it showed.
            if (_data == null) { _summary.Text = "读取失败：" + err; _btnClaim.Enabled = false; return; }
            _summary.Text = "已带来 " + _data.InviteCount + " 位有效邀请　·　今年已领 " +
                            Member.InfoBonusDays() + "/180 天";
            // When the data carries a service contact, it replaces the default label text.
            if (_data != null && !string.IsNullOrEmpty(_data.ServiceQq) && _qq != null) {
                _qq.Text = "达标后请联系客服 QQ：" + _data.ServiceQq + "（点这里复制）";
            }
            if (_data.Missed > 0) _summary.Text += "　·　另有 " + _data.Missed + " 次未计入（对方已被别人邀请）";

            _lv.BeginUpdate(); _lv.Items.Clear();
            // Each row is { epoch seconds, kind, event text, person or tier, days text }; kind 0
            // is an invite and 1 a reward, used only to break ties in the sort.
            List<object[]> rows = new List<object[]>();
            for (int i = 0; i < _data.Invites.Count; i++) {
                Member.InviteRow iv = _data.Invites[i];
                rows.Add(new object[] { iv.At, 0, "邀请好友", "会员ID " + (iv.Mid ?? "?"), "+3" });
            }
            for (int i = 0; i < _data.Rewards.Count; i++) {
                Member.RewardRow r = _data.Rewards[i];
                rows.Add(new object[] { r.At, 1, r.IsMilestone ? "满 3 位奖励（" + r.Tier + "）" : "邀请奖励", "—", "+" + r.Days });
            }
            // Sorts newest first by timestamp; on equal times invites come before rewards, so an
            // invite and a reward both at 500 list invite then reward, with a row at 600 above
            // both. The unboxing casts need At to be boxed as exactly long.
            rows.Sort(delegate (object[] a, object[] b) {
                int c = ((long)b[0]).CompareTo((long)a[0]);
                if (c != 0) return c;
                return ((int)a[1]).CompareTo((int)b[1]);
            });
            for (int i = 0; i < rows.Count; i++) {
                // Only indexes 0, 2, 3 and 4 are displayed; the kind is dropped after sorting.
                ListViewItem li = new ListViewItem(Fmt((long)rows[i][0]));
                li.SubItems.Add((string)rows[i][2]);
                li.SubItems.Add((string)rows[i][3]);
                li.SubItems.Add((string)rows[i][4]);
                _lv.Items.Add(li);
            }
            _lv.EndUpdate();

            bool anyQualified = false;
            // Status is checked as claimed, then qualified, then a remaining count: Need 5 with
            // InviteCount 3 shows 2 still needed, and Math.Max keeps the count at 0 if invites
            // exceed Need on a tier not flagged qualified.
            for (int i = 0; i < _data.Gifts.Count && i < 3; i++) {
                Member.GiftTier g = _data.Gifts[i];
                string line = "满 " + g.Need + " 人：实物「" + g.Name + "」　";
                if (g.Claimed) line += "已申请";
                else if (g.Qualified) { line += "可以申请"; anyQualified = true; }
                else line += "还差 " + Math.Max(0, g.Need - _data.InviteCount) + " 人";
                _giftLines[i].Text = line;
                _giftLines[i].ForeColor = g.Claimed ? Color.FromArgb(120, 200, 160) :
                    g.Qualified ? Color.FromArgb(236, 186, 120) : Color.FromArgb(150, 158, 175);
            }
            _btnClaim.Enabled = anyQualified;
        }

        /// <summary>
        /// Converts Unix seconds to local "yyyy-MM-dd HH:mm"; zero or a negative value gives an
        /// empty cell. For example, 86400 is 1970-01-02 00:00 UTC, shown shifted by the local
        /// offset.
        /// </summary>
        static string Fmt(long epoch) {
            if (epoch <= 0) return "";
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch);
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Scans all tiers, not only the three displayed, and takes the first qualified, unclaimed
        /// one in list order, so each click applies for one tier.
        /// </summary>
        void Claim() {
            Member.GiftTier pick = null;
            for (int i = 0; i < _data.Gifts.Count; i++) {
                if (_data.Gifts[i].Qualified && !_data.Gifts[i].Claimed) { pick = _data.Gifts[i]; break; }
            }
            if (pick == null) { _msg.Text = "还没有可申请的实物档位。"; return; }
            using (GiftClaimForm f = new GiftClaimForm(pick)) {
                // Cancel or closing the form returns here with no message and no reload.
                if (f.ShowDialog(this) != DialogResult.OK) return;
            }
            _msg.Text = "申请已提交，客服会按你填的地址寄出。";
            // Refetches so the claimed tier shows as applied and the button state is worked out
            // again.
            Reload();
        }

        public static void ShowDetail(IWin32Window owner) {
            // The using block disposes the form and its controls once the modal loop ends.
            using (InviteDetailForm f = new InviteDetailForm()) f.ShowDialog(owner);
        }
    }

    public class GiftClaimForm : Form {
        Member.GiftTier _tier;
        TextBox _name, _phone, _addr;
        Label _msg;
        public GiftClaimForm(Member.GiftTier tier) {
            // Kept for Submit, which sends this tier's Tier value with the entered fields.
            _tier = tier;
            Text = "申请实物邮寄";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(460, 340); BackColor = Color.FromArgb(28, 30, 36);
            Font = new Font("Microsoft YaHei UI", 9.5f);

            Label head = new Label();
            head.Text = "申请实物：满 " + tier.Need + " 人档（" + tier.Name + "）";
            head.Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold);
            head.ForeColor = Color.FromArgb(236, 240, 248); head.SetBounds(22, 16, 420, 26);
            Controls.Add(head);
            Label tip = new Label();
            tip.Text = "包邮。信息只用于这次邮寄；也可以直接联系客服 QQ：123456789。";
            tip.ForeColor = Color.FromArgb(150, 158, 175); tip.SetBounds(22, 46, 420, 20); Controls.Add(tip);

            _name = Field(22, 82, "收货人", 400);
            _phone = Field(22, 128, "手机号", 400);
            _addr = Field(22, 174, "详细地址", 400); _addr.Multiline = true; _addr.Height = 70;
            _msg = new Label(); _msg.Text = "";
            _msg.ForeColor = Color.FromArgb(230, 180, 120); _msg.SetBounds(22, 254, 400, 24); Controls.Add(_msg);

            Button ok = new Button(); ok.Text = "提交申请"; ok.SetBounds(210, 288, 106, 34);
            ok.BackColor = Color.FromArgb(47, 107, 255); ok.ForeColor = Color.White;
            ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
            // This button sets no DialogResult itself, so the dialog closes only when Submit
            // succeeds; a failed call keeps what was typed.
            ok.Click += delegate { Submit(); };
            Controls.Add(ok);
            Button cancel = new Button(); cancel.Text = "取消"; cancel.SetBounds(326, 288, 106, 34);
            cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderColor = Color.FromArgb(70, 76, 92);
            cancel.ForeColor = Color.FromArgb(225, 230, 242); cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>
        /// Places a caption 20 pixels above a text box at (x, y) and returns the box; the caption
        /// width is fixed at 200.
        /// </summary>
        TextBox Field(int x, int y, string label, int width) {
            Label l = new Label(); l.Text = label; l.ForeColor = Color.FromArgb(150, 158, 175);
            l.SetBounds(x, y - 20, 200, 18); Controls.Add(l);
            TextBox b = new TextBox(); b.SetBounds(x, y, width, 26);
            b.BackColor = Color.FromArgb(40, 43, 52); b.ForeColor = Color.FromArgb(232, 236, 244);
            b.BorderStyle = BorderStyle.FixedSingle;
            b.Font = new Font("Microsoft YaHei UI", 10f);
            Controls.Add(b); return b;
        }

        void Submit() {
            string err;
            // Fields are trimmed before sending, and any error text from Member.ClaimGift is shown
            // below the fields.
            if (!Member.ClaimGift(_tier.Tier, _name.Text.Trim(), _phone.Text.Trim(), _addr.Text.Trim(), out err)) {
                _msg.Text = "提交失败：" + err; return;
            }
            DialogResult = DialogResult.OK; Close();
        }
    }

    // Diagnostics: appended to diag.txt next to the executable, with elapsed times.
    static class Diag {
        public static readonly string FilePath = System.IO.Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "diag.txt");
        /// <summary>
        /// Runs from class initialisation, so Mark reports milliseconds since then, not since the
        /// previous mark.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch Sw = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// For example, Mark("ready") at 1500 ms elapsed writes "ready  +1500ms" after the clock
        /// prefix.
        /// </summary>
        public static void Mark(string s) { Write(s + "  +" + Sw.ElapsedMilliseconds + "ms"); }
        public static void Write(string s) {
            // Writes UTF-8 without a byte order mark; I/O errors are swallowed so logging never
            // throws into callers.
            try { System.IO.File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine, new System.Text.UTF8Encoding(false)); } catch { }
        }
        public static void Reset(string s) {
            // Overwrites the file with a single line to start a fresh log; later Write and Mark
            // calls append after it.
            try { System.IO.File.WriteAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine, new System.Text.UTF8Encoding(false)); } catch { }
        }
    }
}
