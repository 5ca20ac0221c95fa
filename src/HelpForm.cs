/*
 * Builds and shows a modal help dialog: a read-only, dark-themed rich text box fills the form,
 * with a bottom strip holding a single close button. ShowHelp creates the form, calls Build, and
 * then shows it. Build sets up the window, fonts and controls, then calls BuildContent, which
 * writes the guide through the small paragraph helpers. Every helper goes through Add, which
 * appends styled text at the end of the box, so the document reads in call order.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TrayDock {
    // 内置说明页：RichTextBox 排版，小节标题 + 正文 + 缩进的操作说明。
    public class HelpForm : Form {
        /// <summary>
        /// Every paragraph helper writes into this box, so it must exist before BuildContent runs.
        /// </summary>
        private RichTextBox _rtb;
        /// <summary>
        /// These fonts are created in Build before the text box, because the box's default font and
        /// each Add call refer to them.
        /// </summary>
        private Font _h1, _h2, _body, _mono;

        /// <summary>
        /// The constructor builds nothing, so Build must run before ShowDialog. The using block
        /// disposes the form once the modal loop returns.
        /// </summary>
        public static void ShowHelp(IWin32Window owner) {
            using (var f = new HelpForm()) {
                f.Build();
                f.ShowDialog(owner);
            }
        }

        private void Build() {
            Text = "TrayDock 使用说明";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 720);
            MinimumSize = new Size(500, 420);
            BackColor = Color.FromArgb(0x1e, 0x1f, 0x25);
            ShowInTaskbar = false;
            // With KeyPreview on, the form's KeyDown sees Escape even while the rich text box has
            // focus.
            KeyPreview = true;

            _h1 = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            _h2 = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            _body = new Font("Microsoft YaHei UI", 9.5f);
            _mono = new Font("Consolas", 9.5f);
            Disposed += delegate { _h1.Dispose(); _h2.Dispose(); _body.Dispose(); _mono.Dispose(); };   // 字体随窗口释放

            // DetectUrls is off, so path-like text such as %APPDATA% is not turned into links.
            // TabStop is off, so Tab moves focus to the button rather than into the text.
            _rtb = new RichTextBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(0x1e, 0x1f, 0x25),
                ForeColor = Color.FromArgb(0xd6, 0xda, 0xe4),
                Font = _body,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false,
                TabStop = false,
            };
            Controls.Add(_rtb);

            var bottom = new Panel {
                Dock = DockStyle.Bottom,
                Height = 52,
                BackColor = Color.FromArgb(0x1e, 0x1f, 0x25),
            };
            // The panel is added after the fill box, so it docks first and takes the bottom 52
            // pixels. The box fills only what remains above it.
            Controls.Add(bottom);
            var ok = new Button { Text = "知道了" };
            // The x position comes from the 660-wide client area: 660 − 110 = 550. With a width of
            // 92, the right edge sits at 642. The Right|Bottom anchor keeps that margin when the
            // window is resized.
            ok.SetBounds(ClientSize.Width - 110, 12, 92, 30);
            // Because the button's DialogResult is OK, clicking it ends the ShowDialog loop
            // without needing a click handler.
            ok.DialogResult = DialogResult.OK;
            ok.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            bottom.Controls.Add(ok);
            // The same button serves as both accept and cancel, so Enter and Escape both close the
            // dialog.
            AcceptButton = ok; CancelButton = ok;

            BuildContent();
            // Appending leaves the caret at the end of the text. Moving it back to zero and
            // scrolling makes the dialog open at the top of the guide.
            _rtb.SelectionStart = 0;
            _rtb.SelectionLength = 0;
            _rtb.ScrollToCaret();

            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        // ---- 段落助手 ----
        private void H1(string text) => Add("\n" + text + "\n", _h1, Color.FromArgb(0x78, 0xa0, 0xff));
        private void H2(string text) => Add("\n" + text + "\n", _h2, Color.FromArgb(0xeb, 0xee, 0xf5));
        private void P(string text)  => Add(text + "\n", _body, Color.FromArgb(0xce, 0xd2, 0xde));
        /// <summary>
        /// C and W indent with four spaces. C uses Consolas so that the space-aligned columns in
        /// key and status tables line up. W keeps the body font but uses its own color for caveat
        /// lines.
        /// </summary>
        private void C(string text)  => Add("    " + text + "\n", _mono, Color.FromArgb(0x8c, 0xc8, 0xff));
        private void W(string text)  => Add("    " + text + "\n", _body, Color.FromArgb(0xf0, 0xb4, 0x5a));

        /// <summary>
        /// The order matters. The caret moves to the end with an empty selection first, so the font
        /// and color set next apply to the insertion point and not to earlier text. AppendText then
        /// inserts text with those attributes. Each call therefore styles only its own text.
        /// </summary>
        private void Add(string text, Font font, Color color) {
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.SelectionLength = 0;
            _rtb.SelectionFont = font;
            _rtb.SelectionColor = color;
            _rtb.AppendText(text);
        }

        private void BuildContent() {
            // The title is written with Add directly rather than H1. This avoids H1's leading
            // newline, so the document does not start with a blank line.
            Add("TrayDock 使用说明\n", _h1, Color.FromArgb(0x78, 0xa0, 0xff));
            // Every P call ends its text with a newline. A sentence split across two calls
            // therefore appears as two separate lines, not one wrapped paragraph.
            P("一个不占任务栏、不进 Alt+Tab 的分类面板：快捷键呼出，把程序窗口和任务栏图标");
            P("按分类收起来，再点一下就能还原。");

            H2("一、界面速览");
            P("· 标题栏右侧  ⚙  设置菜单      ＋  添加菜单");
            P("· 分类标题右侧的小 ＋：直接往这个分类里加东西");
            P("· 分类标题左边是 ◎ 准星捕获；右边依次是 ▲ 折叠 / ▼ 展开 / ＋ 添加；分类之间有一条细分隔线");
            P("· 图标右上角的圆点表示状态（见第六节）");
            P("· 按住标题栏可以拖动面板");

            H2("二、快捷键");
            P("默认快捷键（都能在 ⚙ 里改）：");
            // The padding spaces inside these strings align the descriptions only because C
            // renders them in a fixed-width font.
            C("Ctrl+Alt+Space      呼出 / 收起面板");
            C("Ctrl+Alt+Shift+H    隐藏 / 恢复全部受管窗口");
            C("Esc                 收起面板");
            P("首次启动会弹出欢迎页，可以在那里当场改快捷键，并勾选「下次不再显示」。");
            P("以后想再看这个页面：⚙ → 首次设置 / 快捷键提示…");
            P("欢迎页默认勾选「在桌面创建快捷方式」：第一次使用就会在桌面生成一个带说明的快捷方式，");
            P("之后忘了程序放哪也能从桌面启动。也可以随时在 ⚙ → 在桌面创建快捷方式 里补一个。");
            P("每个分类还可以单独设三个键（右键分类标题 → 分组快捷键）：");
            C("捕获窗口   进入准星模式，点哪个窗口就把它加进这个分类（捕获后自动隐藏）");
            C("隐藏整组   这一组的窗口一次性全部隐藏");
            C("恢复整组   这一组的窗口一次性全部恢复");

            H2("三、添加程序");
            P("点右上角 ＋：");
            P("· 添加程序…      选 exe / 快捷方式 / 批处理");
            P("· 添加文件夹…    把文件夹放进面板：显示文件夹名和文件夹图标，点一下就打开它");
            P("· 新建分类…      建一个新的分组");
            P("用「添加程序…」选 exe 时，会按文件名自动关联进程名，之后点图标就能隐藏/恢复窗口；");
            P("如果程序实际进程名和文件名不同（或加的是快捷方式/批处理），右键 → 关联运行中的程序… 补一下即可。");
            P("分类标题左边那个 ◎ 是「准星捕获」按钮：点一下面板收起、鼠标变准星，点要收的窗口");
            P("（或点任务栏上的按钮）就把那个窗口收进这个分类，而且捕获后立刻连窗口带任务栏按钮一起隐藏。");
            P("分组快捷键「捕获窗口」现在也是同一套准星模式，右键 / Esc 可以取消。");
            P("文档项目：准星捕获一个文档窗口（Word / WPS / Excel / PDF / 记事本…）时，会记下这份文档的绝对路径，");
            P("磁贴显示文档名和它的图标；点它就是「这份文档开着 → 隐藏/恢复，没开 → 用默认程序打开」。");
            P("网站项目：准星捕获一个浏览器窗口时，会自动读出当前标签的网址（读不到会弹框让你粘贴一次）；");
            P("磁贴显示网站名和一个地球图标，点它就是“用当初那个浏览器打开这个网址”（原浏览器没了才用默认的），右键可以复制网址。");
            P("捕获浏览器后，整个浏览器窗口会立刻被隐藏（连任务栏按钮）；点磁贴就是隐藏/恢复这个浏览器窗口。");
            P("点磁贴会自动分情况：这个网址正开着 → 隐藏/恢复；开着的是别的网址 → 在同一浏览器里新开标签页打开它；浏览器没开 → 直接打开。");
            P("右键可以单独选“用浏览器打开这个网址”（不管开没开都直接打开）。");
            P("浏览器标签没法单独隐藏（所有标签共用一个窗口），所以隐藏/恢复是整窗的。");
            P("隐藏时会记下窗口在屏幕上的位置，恢复时自动摆回原处（⚙ 菜单里可以关掉这个行为）。");
            P("恢复整组 / 一键显示时，没启动的文件夹和文档也会一起打开——这个行为在 ⚙ 菜单里可以关。");
            P("分类与分类之间有一条细分隔线；磁贴右上角的小圆点是状态：灰=没启动、绿=显示中、橙=已隐藏。");
            P("文档右键还有「切换到该文档（显示窗口）」；窗口被藏起来后如果又用它打开了另一份文档，程序会自动把窗口放出来。");
            P("关于文件夹项目：用「捕获窗口」抓一个资源管理器窗口时，记下的是它当前浏览的那个文件夹");
            P("（显示文件夹名和图标），不是笼统的 explorer。点图标时：这个文件夹开着窗口就隐藏/恢复它（只动这个文件夹的");
            P("窗口，不影响别的资源管理器窗口），没开窗口才按存的路径打开；文件夹被删/改名后会明确提示找不到。");

            H2("四、管理运行中的程序（最常用）");
            P("把正在跑的程序加进来，之后才能隐藏它们的窗口/任务栏图标：");
            P("1. ＋ → 管理运行中的程序…");
            P("2. 在列表里勾选（可多选，双击某行也能勾）");
            P("3. 点「添加」");
            P("· 底部会显示「已勾选 N 个」，还有「全选」按钮");
            P("· 同一个程序开多个窗口/实例，会被当成一个项目整组管理");
            P("· 如果某个程序已经在别的分类里，会提示已存在，不会重复添加");

            H2("五、点图标时发生什么");
            P("左键单击：切换「隐藏 / 恢复」（按这个项目的隐藏方式执行）");
            P("文件夹项目：这个文件夹开着窗口 → 隐藏/恢复它自己的窗口；没开 → 按存的路径打开文件夹。");
            P("文档项目：这份文档开着 → 隐藏/恢复它的窗口；没开 → 用默认程序打开这份文档。");
            P("右键菜单：");
            C("隐藏 / 恢复显示      当前状态的反向操作");
            C("切换到该窗口         显示并激活窗口，但任务栏图标保持隐藏");
            C("隐藏方式 ▸           连窗口一起隐藏 / 只隐藏任务栏图标");
            C("重命名…");
            C("移动到 ▸             换个分类");
            C("删除                 会先把隐藏恢复，再删除");

            H2("六、两种隐藏方式");
            P("新加进来的项目默认就是「连窗口一起隐藏」；右键图标 → 隐藏方式，可以逐个项目切换：");
            C("连窗口一起隐藏       窗口从屏幕消失，任务栏也没有按钮，程序仍在后台跑");
            C("只隐藏任务栏图标     窗口留在屏幕上（可正常操作），只是任务栏看不到它");
            P("隐藏期间程序照常运行，不会被结束。");
            P("「切换到该窗口」做的事：把窗口显示出来并置前，同时确保它的任务栏图标是隐藏的；");
            P("执行后圆点会变成绿色（表示窗口已经显示）。");

            H2("七、圆点状态（看的是“窗口有没有显示”）");
            C("灰    程序没在运行（找不到窗口）");
            C("绿    窗口已经显示在屏幕上（哪怕任务栏图标是隐藏的）");
            C("橙    窗口被藏起来了（屏幕上没有它的主窗口）");
            P("文件夹项目、文档项目用的是同一套颜色：灰＝没开窗口/没打开文档，绿＝窗口显示中，橙＝已隐藏。");
            P("注意：圆点判断的是「窗口是否可见」，不是「任务栏有没有图标」。");
            P("所以「只隐藏任务栏图标」的项目，窗口还开着，圆点仍然是绿色；");
            P("点了「隐藏」（连窗口一起隐藏）或窗口被最小化到不可见时，才会变橙。");
            P("面板显示时每 2.5 秒自动重算一次，程序开了/关了会自己变色。");
            P("判定时会忽略 GDI+ 钩子、输入法、提示条这类内部辅助窗口。");

            H2("八、分类管理");
            P("· 新建：＋ → 新建分类…");
            P("· 改名 / 删除：右键分类标题");
            P("· 折叠：分类标题右边的 ▲ 只留标题、▼ 展开；折叠状态会存进配置，下次打开还是折叠着");
            P("· 删除分类会连同里面的项目一起删（隐藏的窗口会先恢复）");
            P("· 至少保留一个分类");

            H2("九、版本更新记录");
            P("⚙ → 版本更新 / 修复记录…  能看到每个版本改了什么，1.0 一直到当前版本全在里面：");
            P("准星捕获、任务栏按钮捕获、文档项目、窗口位置记忆、分类折叠、恢复时打开没启动的项目、");
            P("以及隐藏的窗口被程序换成另一份文档时自动放出来……都能在记录里查到是哪个版本加的。");

            H2("十、配置与数据文件");
            P("程序是单文件，配置在 exe 同目录的 data 文件夹里（便携优先）：");
            // The doubled backslashes are C# escapes and display as a single backslash.
            C("data\\config.json    分类、项目、快捷键、面板设置");
            C("data\\hidden.json    隐藏状态记录（重启后认领用）");
            C("diag.txt            启动日志，排查问题用，可删");
            P("如果 exe 放在 Program Files 这类不可写目录，会自动改用 %APPDATA%\\TrayDock。");
            P("想恢复出厂设置：关掉程序，删掉 data\\config.json，再启动。");
            P("程序会自动“安家”：不管你在哪个文件夹双击 exe，它都会把主程序复制到");
            P("%LOCALAPPDATA%\\TrayDock\\ 并在桌面建快捷方式，然后从那个位置启动自己；");
            P("原来那份 exe 会被删掉（避免桌面/下载文件夹里留一堆副本）。");
            P("想保持绿色便携（不自动搬家）：在 exe 旁边放一个空的 portable.txt 就行。");

            H2("十一、两个“自动隐藏”开关（最容易混淆）");
            P("⚙ 菜单里有两个相似但不同的选项，作用范围完全不一样：");
            C("启动时自动隐藏这些窗口   只在 TrayDock 启动那一刻执行一次");
            C("新启动的程序也自动隐藏   持续生效，之后任何时刻启动都会被收走");
            P("场景一：面板里的程序先启动，之后才启动 TrayDock");
            C("→ 会。TrayDock 启动的那一刻，把所有正在运行的面板程序一次性全部隐藏");
            C("   一次窗口枚举批量处理，不需要一个个点");
            C("   前提：开启了「启动时自动隐藏这些窗口」");
            P("场景二：TrayDock 开机自启，面板里的程序后启动");
            C("→ 只开「启动时自动隐藏」：不会。那一刻程序还没起，之后也不会再管");
            C("→ 加开「新启动的程序也自动隐藏」：会。程序启动后最多 5 秒被自动收走");
            C("→ 两个都开：开机时已在跑的立即隐藏，后启动的 5 秒内隐藏（挂机推荐）");
            P("补充：被隐藏后会发生什么（守护机制）");
            C("· 该程序进入“守护名单”，会一直保持隐藏");
            C("· 它自己把窗口样式改回去 → 1.2 秒内补一刀");
            C("· 它新开窗口 / 新实例 → 约 5 秒的整进程扫描会补收");
            C("· 想让它显示：点面板图标，或右键「切换到该窗口」");
            C("· 其中「切换到该窗口」会同时解除守护，之后不会再被自动收走");

            // H1 is used in the middle of the document to start the second main part. Its leading
            // newline separates it from the last section above.
            H1("注意事项");

            H2("1. 一定要「双击 exe」启动，不要从聊天/网盘预览里点「打开」");
            // From here on, caveat body lines use W, so they are indented and colored apart from
            // the ordinary P text.
            W("从聊天窗口的文件卡片「打开」启动，进程会被降级成低完整性（沙箱），");
            W("这时改不了任何其它程序的窗口，只会提示「错误 5 / 拒绝访问」。");
            W("正确做法：在资源管理器里双击，或用桌面快捷方式。");

            H2("2. 目标程序是管理员权限时，本程序也要管理员");
            W("程序清单是 highestAvailable：管理员账号双击会自动申请管理员权限。");
            W("如果仍提示权限不足，右键 TrayDock.exe → 以管理员身份运行。");

            H2("3. 有些程序会自己把窗口样式改回去");
            W("Delphi 游戏、部分国产软件会重置窗口样式。本程序有守护：");
            W("每 1.2 秒检查已隐藏的窗口，被改回就补一刀；每约 5 秒整进程补扫新开的窗口。");

            H2("4. 任务栏分组（一个按钮多个窗口）");
            W("一个项目 = 一个进程 = 它所有窗口，隐藏/恢复都整组进行。");
            W("但如果一个按钮里装的是不同 exe（按 AUMID 合并），需要把另一个 exe 也加一个项目。");

            H2("5. 隐藏状态不跨电脑、也不跨重启");
            W("记录里存的是窗口句柄；程序重启或换电脑后句柄失效，会重新识别。");
            W("如果换了电脑要重新点一次隐藏。");

            H2("6. 退出程序会自动恢复所有窗口");
            W("正常退出（⚙ → 退出）会撤销所有隐藏。");
            W("如果是强杀进程，部分窗口可能保持隐藏，重新启动一次再点恢复即可。");

            H2("7. 杀毒软件可能拦截");
            W("修改其它程序的窗口样式属于敏感行为，个别杀软会提示。");
            W("遇到时把这个 exe 加入信任/白名单。");

            H2("8. 开机自启是每台机器单独设置的");
            W("注册表项在 HKCU，不随文件夹走；换电脑后要在 ⚙ 里重新勾选。");

            // Each W line is a separate list entry. The "·" bullet is part of the string, not
            // added by the helper.
            H2("9. 提示「没找到窗口」的三种原因");
            W("· 程序确实没在运行（圆点是灰的）");
            W("· 进程名对不上（程序更新后改名了）——重新用「管理运行中的程序」加一次");
            W("· 该程序本来就没有任务栏按钮（启动时就设了 TOOLWINDOW）");

            // This is the last section. After BuildContent returns, Build resets the caret to the
            // start of the text.
            H2("10. 不支持：把进程从任务管理器里隐藏");
            W("那需要内核驱动 + API Hook，属于木马手法，会被杀软查杀且可能导致蓝屏。");
            W("如果你需要「程序被关掉后自动拉起」，那是另一种做法，可以另外做。");
        }
    }
}
