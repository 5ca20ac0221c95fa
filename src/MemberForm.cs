/*
 * Builds a fixed-size dark dialog that shows membership state and invite progress read from the
 * static Member class. It lets the user copy the member ID, machine code and invite code, bind an
 * inviter's code, build an invite link, and issue or apply a recovery code. Every server action
 * calls a Member method on a pool thread, then passes the screen update to RunOnUi, which queues
 * it on the UI thread with BeginInvoke. RefreshView is the one place that rewrites status, codes
 * and progress from Member.Info, so most actions end by calling it and then writing the outcome
 * into _msg. A sync runs once when the form loads and again on each 刷新 click, and _busy keeps
 * syncs from overlapping.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock
{
    // 会员与邀请面板。
    // 显示会员状态/到期日、本机「机器码」（用于客服激活）、自己的邀请码；
    // 输入好友的邀请码可绑定（双方各 +3 天）。
    public class MemberForm : Form
    {
        Label _status, _expire, _progress, _msg;
        TextBox _mc, _mid, _invite, _code, _recovery, _link;
        Button _btnBind, _btnRecovery, _btnUseRecovery, _btnRefresh;
        /// <summary>
        /// Set by SyncAsync and cleared only inside its queued UI callback, so a second sync
        /// request is dropped until the first one has finished.
        /// </summary>
        bool _busy;

        public MemberForm()
        {
            Text = "会员与邀请";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(560, 560);
            BackColor = Color.FromArgb(28, 30, 36);
            Font = new Font("Microsoft YaHei UI", 9.5f);

            var title = new Label { Text = "会员与邀请", Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold), ForeColor = Color.FromArgb(236, 240, 248), Bounds = new Rectangle(24, 16, 300, 30) };
            Controls.Add(title);

            _status = new Label { Text = "正在连接…", Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold), ForeColor = Color.FromArgb(150, 200, 255), Bounds = new Rectangle(24, 52, 460, 24) };
            Controls.Add(_status);
            _expire = new Label { Text = "", ForeColor = Color.FromArgb(150, 190, 235), Bounds = new Rectangle(24, 78, 500, 22) };
            Controls.Add(_expire);

            // Each Row call adds 36 to y: rows sit at 112, 148 and 184, leaving y at 220, so the
            // progress label lands at 224 and lowerY is 254 for everything below.
            int y = 112;
            y = Row("会员 ID", out _mid, y, "复制会员ID");
            y = Row("机器码", out _mc, y, "复制机器码");
            y = Row("邀请码", out _invite, y, "复制邀请码");
            _progress = new Label { Text = "", ForeColor = Color.FromArgb(170, 178, 196), Bounds = new Rectangle(24, y + 4, 500, 22) };
            Controls.Add(_progress);

            // Everything below the separator is placed relative to lowerY, so adding or removing a Row
            // shifts the whole lower section, while the bottom buttons stay fixed at 510.
            int lowerY = y + 34;
            var sep = new Label { BorderStyle = BorderStyle.Fixed3D, Bounds = new Rectangle(24, lowerY, 512, 2) };
            Controls.Add(sep);

            // 绑定邀请码
            var bindLabel = new Label { Text = "好友填你的码：双方各 +3 天；你每 3 位再 +7 天：", ForeColor = Color.FromArgb(150, 158, 175), Bounds = new Rectangle(24, lowerY + 12, 400, 20) };
            Controls.Add(bindLabel);
            // MaxLength 6 and upper-casing match the exact 6-character check in BindInvite, which
            // also trims and upper-cases the text itself.
            _code = new TextBox { Bounds = new Rectangle(24, lowerY + 36, 180, 26), CharacterCasing = CharacterCasing.Upper, MaxLength = 6, BackColor = Color.FromArgb(40, 43, 52), ForeColor = Color.FromArgb(232, 236, 244), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 11f, FontStyle.Bold) };
            Controls.Add(_code);
            _btnBind = new Button { Text = "绑定邀请码", Bounds = new Rectangle(212, lowerY + 35, 110, 28), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(225, 230, 242) };
            _btnBind.Click += (s, e) => BindInvite();
            Controls.Add(_btnBind);

            // 换电脑：恢复码（8 位会员ID + 8 位密钥，7 天内一次性）
            var rcLabel = new Label { Text = "换电脑：旧电脑「生成恢复码」（含会员 ID），\r\n新电脑「使用恢复码」，7 天内有效、只能用一次。", ForeColor = Color.FromArgb(150, 158, 175), Bounds = new Rectangle(24, lowerY + 76, 500, 38) };
            Controls.Add(rcLabel);
            _btnRecovery = new Button { Text = "生成恢复码", Bounds = new Rectangle(24, lowerY + 158, 110, 28), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(225, 230, 242) };
            _btnRecovery.Click += (s, e) => MakeRecovery();
            Controls.Add(_btnRecovery);
            _btnUseRecovery = new Button { Text = "使用恢复码", Bounds = new Rectangle(142, lowerY + 158, 110, 28), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(225, 230, 242) };
            _btnUseRecovery.Click += (s, e) => UseRecovery();
            Controls.Add(_btnUseRecovery);
            _recovery = new TextBox { Bounds = new Rectangle(262, lowerY + 159, 274, 26), ReadOnly = true, BackColor = Color.FromArgb(34, 36, 44), ForeColor = Color.FromArgb(120, 220, 170), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10f, FontStyle.Bold), Text = "" };
            // Clicking the read-only box copies a generated code; an empty box copies nothing, and
            // clipboard exceptions are swallowed.
            _recovery.Click += (s, e) => { try { if (_recovery.Text.Length > 0) Clipboard.SetText(_recovery.Text); } catch { } };
            Controls.Add(_recovery);

            // 邀请链接
            _link = new TextBox { Bounds = new Rectangle(152, lowerY + 121, 384, 26), ReadOnly = true, BackColor = Color.FromArgb(34, 36, 44), ForeColor = Color.FromArgb(150, 200, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9f), Text = "" };
            _link.Click += (s, e) => { try { if (_link.Text.Length > 0) Clipboard.SetText(_link.Text); } catch { } };
            Controls.Add(_link);
            var linkBtn = new Button { Text = "生成邀请链接", Bounds = new Rectangle(24, lowerY + 120, 120, 28), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(225, 230, 242) };
            linkBtn.Click += (s, e) => MakeInviteLink();
            Controls.Add(linkBtn);

            _msg = new Label { Text = "", ForeColor = Color.FromArgb(230, 180, 120), Bounds = new Rectangle(24, lowerY + 200, 512, 40) };
            Controls.Add(_msg);

            // 底部按钮
            _btnRefresh = new Button { Text = "刷新", Bounds = new Rectangle(336, 510, 88, 32), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(220, 226, 240) };
            // Passing true makes the sync report progress and success in _msg; the automatic sync
            // on Load passes false and only reports failures.
            _btnRefresh.Click += (s, e) => SyncAsync(true);
            Controls.Add(_btnRefresh);
            var detailBtn = new Button { Text = "邀请明细", Bounds = new Rectangle(240, 510, 88, 32), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(220, 226, 240) };
            detailBtn.Click += (s, e) => InviteDetailForm.ShowDetail(this);
            Controls.Add(detailBtn);
            var close = new Button { Text = "关闭", Bounds = new Rectangle(432, 510, 88, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(47, 107, 255), ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, DialogResult = DialogResult.OK };
            // The close button is both Accept and Cancel, so Enter and Esc both close the dialog
            // with DialogResult.OK.
            Controls.Add(close); AcceptButton = close; CancelButton = close;

            // The first sync runs on Load, after the window handle exists, so RunOnUi can post its
            // update instead of returning early.
            Load += (s, e) => SyncAsync(false);
        }

        // ---- 辅助控件 ----
        int Row(string label, out TextBox box, int y, string copyText)
        {
            // Lays out one labelled row: caption, read-only code box and copy button, all aligned
            // to the same y.
            var caption = new Label { Text = label, ForeColor = Color.FromArgb(140, 148, 165), Bounds = new Rectangle(24, y + 4, 60, 22) };
            Controls.Add(caption);
            var tb = new TextBox { Bounds = new Rectangle(90, y, 300, 26), ReadOnly = true, BackColor = Color.FromArgb(40, 43, 52), ForeColor = Color.FromArgb(232, 236, 244), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10.5f, FontStyle.Bold), Text = "" };
            Controls.Add(tb);
            var copyBtn = new Button { Text = copyText, Bounds = new Rectangle(400, y - 1, 136, 28), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 92) }, ForeColor = Color.FromArgb(210, 218, 236) };
            // Copies only non-empty text and confirms with a toast; any clipboard exception is
            // swallowed, so a failed copy shows nothing.
            copyBtn.Click += (s, e) => { try { if (tb.Text.Length > 0) { Clipboard.SetText(tb.Text); Toast.ShowMessage("已复制：" + tb.Text); } } catch { } };
            Controls.Add(copyBtn);
            box = tb;
            // Returns the y for the next row, 36 pixels lower.
            return y + 36;
        }

        void SyncAsync(bool manual)
        {
            // Re-entry guard: a refresh click while a sync is pending does nothing.
            if (_busy) return;
            _busy = true;
            if (manual) _msg.Text = "正在连接服务器…";
            // Member.Sync runs on a pool thread, so the dialog keeps painting; only the view update
            // afterwards goes through RunOnUi.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                bool ok = Member.Sync(out err, 8000);
                RunOnUi(new Action(() =>
                {
                    _busy = false;
                    RefreshView();
                    // On failure the view still refreshes from whatever Member already holds, and
                    // err is shown next to the offline notice.
                    if (!ok) _msg.Text = "离线：现在用的是上次缓存的数据。\n（" + err + "）";
                    else if (manual) _msg.Text = "已是最新。";
                }));
            });
        }

        // 安全地在 UI 线程执行（线程池回调里禁止碰控件）
        void RunOnUi(Action a)
        {
            try
            {
                // Returns without running the action when the form is disposed or has no handle,
                // because BeginInvoke needs a live handle.
                if (IsDisposed || !IsHandleCreated) return;
                // The action runs later on the UI thread, and any exception it throws is swallowed
                // so a failed update cannot crash the dialog.
                this.BeginInvoke(new Action(() => { try { a(); } catch { } }));
            }
            catch { }
        }

        void RefreshView()
        {
            // Info is read once, so the whole refresh works from one snapshot of the member data.
            var info = Member.Info;
            _mc.Text = Member.MachineCode;
            // The machine code is always shown, while the member ID is blank when Info is null or
            // has no Mid.
            _mid.Text = info != null ? (info.Mid ?? "") : "";

            if (info == null)
            {
                _status.Text = "未连接";
                // With no Info, only the cached expiry is shown, and only when Member.ExpireAt is
                // positive.
                _expire.Text = "此软件只用邀请推广，永久免费" + (Member.ExpireAt > 0 ? "　·　缓存到期：" + Member.ExpireText : "");
                _invite.Text = ""; _progress.Text = "";
                return;
            }

            // Exp is Unix seconds: a future value means active, a past positive value means
            // expired, and zero or less means membership was never opened.
            if (info.Exp > Member.Now())
            {
                // Converts Unix seconds to local time; for example Exp = 86400 becomes 1970-01-02
                // 00:00 UTC before ToLocalTime.
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var expLocal = epoch.AddSeconds(info.Exp).ToLocalTime();
                _status.Text = "会员有效 · 还剩 " + Member.DaysLeft + " 天（" + expLocal.ToString("MM-dd HH:mm") + " 到期）";
                _status.ForeColor = Color.FromArgb(120, 220, 170);
            }
            else if (info.Exp > 0)
            {
                _status.Text = "试用已结束 · 免费版：2 个分类 × 每类 5 项";
                _status.ForeColor = Color.FromArgb(230, 170, 110);
            }
            else
            {
                _status.Text = "还没开通会员";
                _status.ForeColor = Color.FromArgb(150, 200, 255);
            }
            _expire.Text = "此软件只用邀请推广，永久免费　·　年度上限 180 天，满了联系客服续";
            _invite.Text = info.Code;

            // 邀请进度条
            string p = "已带来 " + info.Invited + " 位有效邀请";
            // The next-tier hint is added only when NextTier is non-empty, using NextRemain and
            // NextDays as the server gives them.
            if (!string.IsNullOrEmpty(info.NextTier)) p += "　再邀 " + info.NextRemain + " 位 +" + info.NextDays + " 天（每 3 位一档）";
            // The yearly bonus count is shown only when YearCap is positive.
            if (info.YearCap > 0) p += "　今年已领 " + info.BonusDays + "/" + info.YearCap + " 天";
            _progress.Text = p;

            // 是否已绑邀请人：已绑则锁住输入框并显示绑定的码
            if (!string.IsNullOrEmpty(info.InviterCode))
            {
                // Once an inviter is bound, the box and button stay locked, showing that code,
                // until Info no longer has an InviterCode.
                _code.Enabled = false; _btnBind.Enabled = false;
                _code.Text = info.InviterCode;
            }
            else { _code.Enabled = true; _btnBind.Enabled = true; }
        }

        void MakeInviteLink()
        {
            var info = Member.Info;
            // A link needs the caller's own invite code, so it waits until a sync has filled Info.
            if (info == null || string.IsNullOrEmpty(info.Code))
            { _msg.Text = "还没连上服务器：先点「刷新」再生成链接。"; return; }
            // 去掉接口地址中的 /api/ 部分，拼出邀请页链接
            string baseUrl = Member.BaseUrl ?? "";
            int idx = baseUrl.IndexOf("/api/", StringComparison.Ordinal);
            // idx > 0 keeps a base that begins with "/api/" unchanged; otherwise everything from
            // "/api/" onward is dropped, so "host/api/v1" becomes "host".
            if (idx > 0) baseUrl = baseUrl.Substring(0, idx);
            // TrimEnd removes trailing slashes so the joined link has exactly one slash before
            // "traydock".
            string url = baseUrl.TrimEnd('/') + "/traydock/i/" + info.Code;
            _link.Text = url;
            try { Clipboard.SetText(url); } catch { }
            _msg.Text = "链接已复制：朋友点开链接 → 下载安装 → 运行程序，邀请自动生效（双方各 +3 天）。";
        }

        void BindInvite()
        {
            string code = (_code.Text ?? "").Trim().ToUpperInvariant();
            // Any length other than 6 after trimming is rejected before the server is called.
            if (code.Length != 6) { _msg.Text = "邀请码是 6 位，请检查一下。"; return; }
            // The button is disabled while the bind runs so it cannot be pressed twice.
            _btnBind.Enabled = false; _msg.Text = "正在绑定…";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                var r = Member.Bind(code, out err);
                RunOnUi(new Action(() =>
                {
                    // Re-enabling comes before RefreshView so that, after a successful bind,
                    // RefreshView locks the button again because InviterCode is now set.
                    _btnBind.Enabled = true;
                    RefreshView();
                    // A null result means failure, and err holds the reason.
                    if (r == null) _msg.Text = "绑定失败：" + err;
                    else
                    {
                        _msg.Text = "绑定成功，你的会员 +" + r.InviteeDays + " 天，到期 " + Member.ExpireText + "。";
                        Toast.ShowMessage("邀请码绑定成功，会员 +" + r.InviteeDays + " 天");
                    }
                }));
            });
        }

        void MakeRecovery()
        {
            _msg.Text = "正在生成恢复码…";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                string code = Member.IssueRecovery(out err);
                RunOnUi(new Action(() =>
                {
                    // A null or empty code counts as failure; the recovery box keeps any earlier
                    // code.
                    if (string.IsNullOrEmpty(code)) _msg.Text = "生成失败：" + err;
                    else
                    {
                        _recovery.Text = code;
                        _msg.Text = "恢复码已生成（内含会员 ID，点输入框可复制），7 天内有效、用一次就失效。";
                    }
                }));
            });
        }

        void UseRecovery()
        {
            string code = PromptForm.Ask(this, "使用恢复码", "粘贴旧电脑上的恢复码（8 位会员ID + 8 位密钥，如 73451208-4G7K-2M9Q）：", "");
            // An empty or null answer from the prompt is treated as cancel and does nothing.
            if (string.IsNullOrEmpty(code)) return;
            _msg.Text = "正在恢复…";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string err;
                // The pasted code is trimmed before it is sent, so stray spaces from copying do not
                // matter.
                bool ok = Member.ApplyRecovery(code.Trim(), out err);
                RunOnUi(new Action(() =>
                {
                    // RefreshView runs whether or not the recovery worked, so the view always
                    // matches what Member now holds.
                    RefreshView();
                    if (!ok) _msg.Text = "恢复失败：" + err;
                    else { _msg.Text = "恢复成功，会员到期 " + Member.ExpireText + "。"; Toast.ShowMessage("会员已恢复到这台电脑"); }
                }));
            });
        }

        // 以静态方法方式打开
        public static void ShowMember(IWin32Window owner)
        {
            // The using block disposes the form once the modal dialog closes.
            using (var f = new MemberForm()) f.ShowDialog(owner);
        }
    }
}
