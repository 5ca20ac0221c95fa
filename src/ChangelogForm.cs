/*
 * Builds and shows a modal release-history dialog. ShowLog creates the form, runs Build and then
 * shows it; the form is disposed when the dialog closes. Build sets up the window, fonts, text box
 * and button bar, then calls BuildContent. BuildContent walks the hard-coded Entries list, newest
 * first, and writes each version as styled runs through Add, the one routine that appends text.
 * The fonts and text box are instance fields created in Build, so Add and BuildContent only work
 * after Build has run.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TrayDock
{
    /// <summary>
    /// 版本更新 / 修复记录窗口（⚙ 菜单 → 版本更新 / 修复记录…）。
    /// 一个版本一条，发新版时在最上面加一条即可。
    /// </summary>
    public class ChangelogForm : Form
    {
        /// <summary>
        /// Shown in the window title and the header line, and used as the version of the top entry,
        /// so bumping this value changes all three at once. Being a const string, its value is
        /// compiled into any code that references it.
        /// </summary>
        public const string Current = "1.50";

        /// <summary>
        /// Plain holder for one release. Lines comes straight from Make's params array, so it is
        /// empty rather than null when no change lines are given.
        /// </summary>
        class Entry
        {
            public string Ver;
            public string Date;
            public string[] Lines;
        }

        /// <summary>
        /// The params argument collects every string after the date into Lines. A call with only a
        /// version and date yields an empty array, and BuildContent then prints just that version's
        /// heading and date.
        /// </summary>
        static Entry Make(string ver, string date, params string[] lines)
        {
            return new Entry { Ver = ver, Date = date, Lines = lines };
        }

        /// <summary>全部更新记录，新的在最前面。</summary>
        static List<Entry> Entries()
        {
            // A new list is built on every call, and the order of the Add calls is the order shown
            // on screen, since nothing sorts it. A new release therefore goes in as the first Add,
            // above everything else.
            var list = new List<Entry>();
            // The top entry uses Current rather than a literal, so it always matches the title.
            // When releasing, change Current and insert the outgoing version as a literal entry
            // directly beneath this one.
            list.Add(Make(Current, "2026-11-29",
                "面板支持「明亮 / 夜晚」两种主题：⚙ 菜单里新增「面板主题」，默认夜晚（现在的黑色面板）。",
                "明亮模式是浅灰底 + 白色磁贴 + 深色文字，白天或亮环境下更清楚；磁贴、圆点、分区标题都做了配套配色。",
                "切换后程序会自己重开一次，正在隐藏的窗口不会被放出来。"));
            list.Add(Make("1.49", "2026-11-27",
                "面板顶部的会员信息换成更好读的写法：「会员ID:106924　剩3天」，字号也加大了。",
                "互相邀请也不再计入：A 邀请 B 之后，B 再反邀 A 会被拒绝并记一笔「未计入」。"));
            list.Add(Make("1.48", "2026-11-27",
                "反向邀请不再生效：邀请已经被别人邀请过的用户，不给天数、不计入，只记一笔「未计入」（对方已被别人邀请）。",
                "邀请明细顶部会显示「另有 N 次未计入」，防止有人拿小号互相刷。",
                "实物三档门槛改为 15 / 30 / 60 人；达标后联系客服 QQ 123456789（明细页点一下即可复制）。"));
            list.Add(Make("1.47", "2026-11-27",
                "邀请年度上限从 90 天提到 180 天。",
                "会员窗口底部新增「邀请明细」：每位好友的邀请时间、被邀请人会员 ID、每天数的流水都列出来。",
                "新增三档实物奖励（邀请满 10 / 30 / 60 人，包邮；实物待定，之后在官网公布），达标后可填收货信息直接申请邮寄。",
                "邀请落地页第二个按钮改成「进入官网」，点开直达产品主页。"));
            list.Add(Make("1.46", "2026-11-27",
                "新增「生成邀请链接」：会员窗口里一键生成专属链接，发给朋友，他点开就能下载带邀请码的安装包。",
                "朋友解压后双击运行，程序联网后自动绑定邀请（不用手动输码），双方各 +3 天；网页那边会记录点击，绑定成功后自动标记为已转化。",
                "从下载包第一次安装时，会把包里的「邀请码.txt」一起搬到安装目录，所以装好也不会丢。"));
            list.Add(Make("1.45", "2026-11-27",
                "邀请奖励调整：好友填你的码，双方各 +3 天；之后你每带来 3 位有效邀请，再 +7 天。",
                "会员窗口写明「此软件只用邀请推广，永久免费」，并注明年上限 90 天、满了联系客服续时间。",
                "修复「换电脑」那行说明被截断、看不全的问题。"));
            list.Add(Make("1.44", "2026-11-27",
                "新账号送 3 天全功能试用；试用结束后进入免费版：只能用 2 个分类、每个分类最多 5 个项目（原来的项目不会删，续上会员就恢复显示）。",
                "邀请奖励改成「每 3 位有效邀请 +7 天」，被邀请人仍然一次 +7 天；邀请人数不再分 5 人 / 15 人两档。",
                "会员 ID 改成 6 位数字（例如 384512），恢复码 = 6 位 ID + 8 位密钥（384512-4G7K-2M9Q）。"));
            list.Add(Make("1.43", "2026-11-27",
                "会员 ID 改成 8 位纯数字（例如 73451208），更好念、更好报给客服。",
                "恢复码跟着变成「8 位会员ID + 8 位密钥」（例如 73451208-4G7K-2M9Q），规则不变：7 天内有效、只能用一次。"));
            list.Add(Make("1.42", "2026-11-27",
                "新增「会员 ID」（形如 TD-8F3K-92QL）：显示在面板顶部，点一下直接打开会员窗口；以后查会员、找客服报这个 ID 就行。",
                "恢复码改成「会员 ID + 一次性密钥」（TD-8F3K-92QL-7H2M-3XPD）：一眼能看出是哪个会员的码，7 天内有效、只能用一次。",
                "服务端只保存恢复码的密钥哈希，不存明文。"));
            list.Add(Make("1.41", "2026-11-27",
                "新增「会员与邀请」（⚙ 菜单第一项）：用机器码认你这台电脑，不用注册、不填邮箱手机号，打开窗口就有自己的邀请码。",
                "好友填你的 6 位邀请码，双方各得 7 天会员；你累计 5 人再得 7 天、15 人再得 30 天（每年最多 90 天）。",
                "换电脑用「恢复码」把会员搬过去：旧电脑生成、新电脑使用，7 天内有效且只能用一次。",
                "会员时长在当前到期日上顺延，不会覆盖剩余天数；断网时先用本地缓存，联网后自动刷新。"));
            list.Add(Make("1.40", "2026-11-27",
                "修复：给启动项「关联正在运行的进程」时，列表其实能勾选多个，但只有第一个生效、其余被静默丢掉。",
                "现在这个窗口是单选：勾一个会自动取消上一个，「全选」按钮也收起来了，标题和提示都会说明是单选。"));
            list.Add(Make("1.39", "2026-11-27",
                "面板可以拖到屏幕任意位置，松手就把位置记下来，下次打开还在那儿（不再固定贴右边）。",
                "⚙ 菜单新增「记住拖到的位置（自由摆放）」开关和「面板回到屏幕右边（贴边）」，随时切回贴边。"));
            list.Add(Make("1.38", "2026-11-27",
                "修复：拖动时蓝色竖线出现了、松手却不动（鼠标移动事件在离开磁贴后没再送进来，落点一直停在原位）。改为拖动期间用定时器跟踪鼠标位置与松开状态。",
                "现在同分类排序、跨分类搬家都能真正生效，并会自动保存。"));
            list.Add(Make("1.37", "2026-11-27",
                "磁贴可以用鼠标拖动排序：拖到同分类的空位调整先后，拖到别的分类就能换组（出现蓝色竖线表示插入位置）。",
                "拖动完自动保存；只点一下不拖还是原来的「打开 / 隐藏」。"));
            list.Add(Make("1.36", "2026-11-27",
                "同名程序多开（比如三个 GeeM2游戏控制台）现在可以分别捕获：第一个按进程名（控制全部），再捕获同名实例会新建带「#2」「#3」的磁贴，只控制那一个实例。",
                "隐藏/恢复都按进程实例（PID）精确操作；全部隐藏、分组隐藏、删除项目也一并支持。"));
            list.Add(Make("1.35", "2026-11-26",
                "⚙ 菜单加了「关于 TrayDock…」：显示版本、软件著作（王小明）、联系方式（contact@mail.example）、产品主页，可一键复制邮箱/打开主页。",
                "原来的「诊断 / 版本信息…」改名为「诊断信息…（排查问题用）」，内容不变。"));
            list.Add(Make("1.34", "2026-11-26",
                "从 ⚙ →「首次设置 / 快捷键提示…」打开的欢迎页也会有「安装目录」：改了目录再点「开始使用」，程序会把 exe 和配置一起搬到新目录并在那里重启。"));
            list.Add(Make("1.33", "2026-11-26",
                "修复：更新检查明明连上了、只是没有新版本，却提示“检查更新失败”（多源里某个源失败时把错误当成了整体失败）。",
                "更新源默认改回 IP：域名 updates.example 未备案，会被阿里云拦截返回 403；备案通过后可以再换回域名。"));
            list.Add(Make("1.32", "2026-11-26",
                "自检增强：桌面快捷方式指向的程序不存在时（比如安装目录被删掉/搬走），启动时自动把它改指到当前程序。"));
            list.Add(Make("1.31", "2026-11-26",
                "首次双击 exe 会在欢迎页里明确显示安装目录（默认用户目录），可以改；不改直接点「开始使用」就用默认目录。",
                "关于窗口加上联系方式 contact@mail.example 与软件著作 王小明。"));
            list.Add(Make("1.30", "2026-11-26",
                "更新源支持域名：优先 http://updates.example:8080/traydock/update/latest.json，域名没解析时自动回退到 IP 直连。",
                "更新清单里的 exe 地址改成相对路径，域名和 IP 两种访问方式都能下载；老配置里的旧地址会自动迁移。"));
            list.Add(Make("1.29", "2026-11-26",
                "更新源移到网站的产品目录：http://203.0.113.10:8080/traydock/update/latest.json（旧地址会自动迁移）。"));
            list.Add(Make("1.28", "2026-11-24",
                "修复：⚙ →「在桌面创建快捷方式」在这台机器上会失败（进程内 COM 被拒绝，报 E_ACCESSDENIED）。",
                "现在改用 Shell 的 IShellLink 另存，仍失败时由 wscript 代建，并校验文件确实生成。"));
            list.Add(Make("1.27", "2026-11-24",
                "自动更新小改：点了「以后不再提示」的版本会记住，不会每次启动都问；手动「检查更新…」照常提示。"));
            list.Add(Make("1.26", "2026-11-24",
                "新增自动更新：⚙ →「检查更新…」，启动 4 秒后也会静默检查一次（可在 ⚙ 关掉「启动时自动检查更新」）。",
                "发现新版本后：下载 → sha256 校验 → 替换 exe → 自动重启；重启时隐藏的窗口保持隐藏。",
                "更新源：http://203.0.113.10:8080/update/latest.json"));
            list.Add(Make("1.25", "2026-11-24",
                "修复：窗口（尤其浏览器）最大化时隐藏，恢复后会变成“没最大化、尺寸变小、位置也不对”。",
                "现在隐藏时记录完整摆放信息（位置 / 大小 / 是否最大化），恢复时原样还原，最大化还是最大化。"));
            list.Add(Make("1.24", "2026-11-24",
                "修：点另一个网站磁贴时，原来只会把已打开的浏览器窗口显示/隐藏，不会打开新网站。",
                "现在：这个浏览器里正开着这个网址 → 隐藏/恢复；开着的是别的网址 → 在同一个浏览器里新开一个标签页打开它；浏览器没开 → 直接打开。"));
            list.Add(Make("1.23", "2026-11-24",
                "网站磁贴也能隐藏/恢复了：捕获浏览器窗口后立刻把整个浏览器窗口隐藏（连任务栏按钮一起），点磁贴就是隐藏/恢复。",
                "浏览器没在运行时，点磁贴才用“当初那个浏览器”打开这个网址；右键可以单独选「用浏览器打开这个网址」。"));
            list.Add(Make("1.22", "2026-11-24",
                "网站项目会记住当初是用哪个浏览器打开的，从面板点磁贴时用同一个浏览器打开（原浏览器卸载/移动了才退回默认浏览器）。",
                "同一个网址再次捕获会更新成新的浏览器；磁贴提示里会显示网址和用哪个浏览器打开。"));
            list.Add(Make("1.21", "2026-11-24",
                "新增「网站项目」：准星捕获浏览器窗口时，会自动读出当前标签的网址（读不到会让你粘贴一次），磁贴显示网站名和地球图标。",
                "点网站磁贴 = 用默认浏览器打开这个网址；右键可以复制网址。浏览器标签没法像 WPS 那样单独隐藏，所以网站项目只做“打开”。"));
            list.Add(Make("1.20", "2026-11-24",
                "解决「WPS 藏起来后再打开另一份文档，什么都不显示」：给隐藏记录加上隐藏时的窗口标题，如果这个窗口被程序换成了另一份文档（标题里的文档名变了），一秒内自动把它放出来。",
                "另外试过用 WPS/Office 的 COM 只隐藏“单个文档窗口”（不动整个程序），WPS 演示不支持这个属性，会自动退回按窗口隐藏。"));
            list.Add(Make("1.19", "2026-11-24",
                "修复：文档磁贴的圆点一直是绿的、点了也打不开——根因是 TrayDock 自己的**工具提示窗口**标题里含有文档名，被当成“文档窗口”匹配上了（鼠标一悬停就变绿，点击时去隐藏那个提示窗）。",
                "现在匹配文档窗口时会排除 TrayDock 自己的窗口和 tooltip 窗口；文档真的关了圆点会变灰，点击就会重新打开它。"));
            list.Add(Make("1.18", "2026-11-24",
                "文档磁贴：点开一份“窗口正被藏着”的文档时，打开后会自动把它的窗口放出来——以前会出现“点了没反应”，其实文件开在隐藏的窗口里。",
                "文档右键新增「切换到该文档（显示窗口）」。",
                "说明：同一个软件用标签页打开多份文档（WPS、Edge 等）时共用一个窗口，只能整窗隐藏/显示，没法只藏其中一个标签。"));
            list.Add(Make("1.17", "2026-11-24",
                "修复：恢复整组/一键显示时，没启动的文件夹和文档没被打开（文档项目原来只认文件夹路径，跳过了）。现在两者都会打开，提示里会写「打开了 N 个」。",
                "修复：文档项目的磁贴右上角没有状态圆点（灰/绿/橙），现在和文件夹、窗口一样有了。",
                "⚙ 里那个选项改成正面说法「恢复整组 / 一键显示时，没启动的项目也一起打开」，勾上＝打开没启动的，**默认就是勾上**。"));
            list.Add(Make("1.16", "2026-11-24",
                "文档项目：准星捕获文档窗口（Word/WPS/Excel/PDF/记事本…）时记下文档的绝对路径，磁贴显示这份文档的名字和图标；点它＝这份文档开着就隐藏/恢复，没开就用默认程序打开。",
                "隐藏时记下窗口在屏幕上的位置，恢复时摆回原位（⚙ 里可关）。",
                "分类和分类之间加了分割线。",
                "⚙ 新增两个勾选项：「恢复时只恢复已隐藏的（不自动打开没启动的项目）」默认关，「恢复窗口时回到原来的位置」默认开。"));
            list.Add(Make("1.15", "2026-11-24",
                "修复：准星捕获点「任务栏上的程序按钮」时没反应（既不加入分组也不隐藏）。原因是模拟点击发得太早——准星还没真正隐藏、鼠标键还没抬起，这一下又被准星吃掉了。",
                "现在：等鼠标抬起 → 确认准星已隐藏 → 再把点击交给任务栏 → 最多等 2 秒看前台窗口变化，取变化后的那个窗口。点任务栏按钮也能捕获并立即隐藏了。"));
            list.Add(Make("1.14", "2026-11-24",
                "按你的要求： 「恢复整组 / 一键显示」只把已经藏起来的窗口恢复出来，没启动的项目（包括文件夹）不再自动打开；要打开某个文件夹就点它的图标。",
                "「一键显示 / 隐藏全部」改成按“实际有没有藏着窗口”判断：隐藏记录丢了（重启过、换过机器）也能正常显示，不会再按成“隐藏”。"));
            list.Add(Make("1.13", "2026-11-24",
                "分类标题左边的 ◎ 准星捕获：点一下面板收起、鼠标变准星，点任意窗口（或任务栏按钮）就把那个窗口收进这个分类；右键 / Esc 取消。",
                "捕获后立即隐藏：连窗口带任务栏按钮一起收走，不用再点一次（分组快捷键捕获也一样）。",
                "捕获资源管理器窗口时仍会解析成文件夹项目，并立刻隐藏该文件夹的窗口。"));
            list.Add(Make("1.12", "2026-11-22",
                "「恢复整组 / 一键显示」现在会把没开着窗口的文件夹项目也自动打开（提示里会写「打开了 N 个文件夹」）。",
                "文件夹本身找不到（被删/改名）时不会强行打开，按原来的方式提示。"));
            list.Add(Make("1.11", "2026-11-22",
                "修复：用「隐藏全部 / 恢复全部」或分组快捷键「隐藏整组 / 恢复整组」时，同一分类里的文件夹项目不跟着同步；现在文件夹的窗口也会一起隐藏/恢复。",
                "启动时自动隐藏、新启动程序自动隐藏，也会带上文件夹项目。"));
            list.Add(Make("1.10", "2026-11-22",
                "分类可以折叠/展开了：每个分类标题右边、＋ 的左边新增 ▲（折叠）和 ▼（展开）两个小按钮，折叠后只留标题行并显示「已折叠 N 项」。",
                "折叠状态会存进配置，下次打开还是折叠着；右键分类标题也有「折叠/展开这个分类」。"));
            list.Add(Make("1.9", "2026-11-22",
                "文件夹项目支持隐藏/恢复：点图标时，这个文件夹当前开着窗口就隐藏它、藏着就恢复；只有没开窗口时才去打开文件夹。",
                "隐藏只作用于这个文件夹自己的窗口（按窗口句柄处理），不会把别的资源管理器窗口一起藏掉；「隐藏方式」同样支持连窗口一起隐藏 / 只隐藏任务栏图标。",
                "文件夹磁贴也有状态圆点：灰＝窗口没开、绿＝显示中、橙＝已隐藏；右键菜单里有 隐藏/恢复 与 隐藏方式。",
                "删除文件夹项目时，会先把它藏起来的窗口恢复出来。"));
            list.Add(Make("1.8", "2026-11-22",
                "文件夹项目：用「捕获窗口」抓资源管理器窗口时，不再记成一个叫 explorer 的窗口项，而是解析出它当前浏览的文件夹，显示成「文件夹名 + 文件夹图标」。",
                "文件夹项目点一下就按存的路径打开；如果文件夹被删掉/改名/移动了，会明确提示找不到。",
                "「添加文件夹…」也用同一套文件夹项目（系统文件夹图标、文件夹名）；老配置里的文件夹项目会自动升级。",
                "文件夹项目的右键菜单换成：打开文件夹 / 在上级文件夹中显示 / 重命名 / 移动到 / 删除；找不到时提示。"));
            list.Add(Make("1.7", "2026-11-21",
                "新增「版本更新 / 修复记录」窗口（⚙ 菜单 → 版本更新 / 修复记录…）：一个版本一条，含以前的更新历史；诊断窗口也会显示当前版本号。",
                "修复：面板开着时按「捕获窗口」热键（Ctrl+Shift+D1）没反应。原因是面板显示时会抢走前台焦点，捕获到的“前台窗口”变成了 TrayDock 自己；现在会退回面板出现之前的那个窗口去捕获。",
                "修复：面板收起时捕获成功、但再呼出面板看不到新项目；现在面板隐藏期间的改动，会在下次显示时重建内容。",
                "修复：「隐藏全部」热键隐藏的窗口没有写进 hidden.json，导致下次启动不知道这些窗口被藏过、退出时也不会还原它们；现在会落盘。",
                "diag.txt 增加捕获过程日志（前台窗口、识别到的进程、结果），出问题可直接看日志定位。"));
            list.Add(Make("1.6", "2026-11-19",
                "修复：分发包里的使用说明被一起加了密码，用户打不开说明、也就看不到密码（死锁）；现在说明文件不加密，只有 TrayDock.exe 加密。",
                "新增 发版.ps1：一条命令完成「编译 + 打加密包 + 自校验」（说明文件免密可读、exe 需密码、错密码打不开）。"));
            list.Add(Make("1.5", "2026-11-16",
                "统一判定标准：有进程名就能隐藏。「添加程序…」加进来的项目以前不参与「隐藏全部」「隐藏整组」「启动时自动隐藏」，圆点也不刷新，现在都正常了。",
                "修复：删除一个正在隐藏的项目后，窗口还藏着、面板里却再没有入口恢复它；现在删除前会先把窗口还原。",
                "修复：配置文件缺少字段时会被当成坏配置整份重置；现在补上默认值并保留原有内容。",
                "「捕获窗口」「管理运行中的程序」新建的项目，默认隐藏方式改为「连窗口一起隐藏」。",
                "README 重写（体积、配置路径、自安装、菜单名称、示例配置）。"));
            list.Add(Make("1.4", "2026-11-16",
                "修复：右键菜单显示的是「连窗口一起隐藏」，实际却只藏了任务栏图标；默认隐藏方式改为「连窗口一起隐藏」，老配置重启后自动按新规则生效。"));
            list.Add(Make("1.3", "2026-11-16",
                "合并「启动项」和「窗口项」两套模型：只要有关联的进程名就能隐藏，右键菜单里不会再冒出「启动这个软件」这类不相关的项。"));
            list.Add(Make("1.2", "2026-11-15",
                "新增首次运行欢迎页：可当场改呼出快捷键、一键在桌面创建快捷方式。",
                "新增「诊断 / 版本信息」窗口：权限、配置目录、每个窗口项的匹配情况、系统里正在跑的程序。",
                "新增两个自动隐藏开关：「启动时自动隐藏这些窗口」「新启动的程序也自动隐藏」。",
                "新增贴靠屏幕左右边缘、鼠标移开自动隐藏、窗口置顶、开机自动启动。"));
            list.Add(Make("1.1", "2026-11-14",
                "界面重做：图标磁贴 + 状态圆点（灰＝程序没开、绿＝显示中、橙＝已隐藏）。",
                "每个分类可单独设三个快捷键：捕获窗口 / 隐藏整组 / 恢复整组。",
                "右键菜单重构：隐藏/恢复、切换到该窗口、隐藏方式、启动程序、打开所在位置、重命名、移动到分类、删除。",
                "重绘程序图标。"));
            list.Add(Make("1.0", "2026-10-19",
                "首个版本：不占任务栏、不进 Alt+Tab 的分类面板，全局快捷键呼出 / 收起。",
                "隐藏指定程序的任务栏按钮：跨进程改窗口 WS_EX_EXSTYLE（加/去 WS_EX_TOOLWINDOW），不结束进程、不注入、不改注册表、不重启资源管理器。",
                "单实例运行；首次双击自动安装到 %LOCALAPPDATA%\\TrayDock 并创建桌面快捷方式。",
                "自带自检 --selftest 与界面截图 --shot，方便验证。"));
            return list;
        }

        /// <summary>显示更新记录窗口。</summary>
        public static void ShowLog(IWin32Window owner)
        {
            // ShowDialog does not dispose the form when it closes, so the using block releases the
            // form once the modal loop returns.
            using (var f = new ChangelogForm())
            {
                // The form has no constructor of its own, so all controls and content come from
                // Build. Skipping this call would show an empty dark window.
                f.Build();
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Assigned only in Build. Add reads _rtb and the font fields, so calling it before Build
        /// would fail with a null reference.
        /// </summary>
        RichTextBox _rtb;
        Font _h1, _ver, _body, _note;

        void Build()
        {
            Text = "TrayDock 版本更新 · 当前 v" + Current;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 720);
            MinimumSize = new Size(520, 420);
            BackColor = Color.FromArgb(30, 31, 37);
            ShowInTaskbar = false;
            // KeyPreview lets the form's KeyDown handler see keys before the focused child control
            // does. The Escape handler added at the end of Build depends on this.
            KeyPreview = true;

            // The four fonts set the text hierarchy: a large bold title, a bold version heading,
            // the body text, and a small font for the date and note lines.
            _h1 = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold);
            _ver = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold);
            _body = new Font("Microsoft YaHei UI", 9.5F);
            _note = new Font("Microsoft YaHei UI", 8.5F);
            Disposed += delegate { _h1.Dispose(); _ver.Dispose(); _body.Dispose(); _note.Dispose(); };   // 字体随窗口释放

            // The text box is added before the bottom bar on purpose. WinForms docks later-added
            // controls first, so the bar claims its 52 pixels at the bottom and the Fill control
            // takes only the space that remains, instead of running underneath the bar.
            _rtb = new RichTextBox();
            _rtb.Dock = DockStyle.Fill;
            _rtb.ReadOnly = true;
            _rtb.BorderStyle = BorderStyle.None;
            // The background matches the form and the bar, so the dialog reads as one continuous
            // dark surface.
            _rtb.BackColor = Color.FromArgb(30, 31, 37);
            _rtb.ForeColor = Color.FromArgb(214, 218, 228);
            _rtb.Font = _body;
            _rtb.WordWrap = true;
            _rtb.ScrollBars = RichTextBoxScrollBars.Vertical;
            // With URL detection off, addresses in the change lines appear as plain text rather
            // than clickable links.
            _rtb.DetectUrls = false;
            // Keeps Tab from moving focus into the read-only text, so keyboard focus stays on the
            // button.
            _rtb.TabStop = false;
            Controls.Add(_rtb);

            var bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 52;
            bar.BackColor = Color.FromArgb(30, 31, 37);
            Controls.Add(bar);

            var ok = new Button();
            ok.Text = "知道了";
            // The position is computed from the 680-pixel client width set above: 680 - 110 = 570
            // on the left, and with a width of 92 the right edge is at 662. The Right and Bottom
            // anchor keeps it in that corner when the dialog is resized.
            ok.SetBounds(ClientSize.Width - 110, 12, 92, 30);
            // A button with a DialogResult ends ShowDialog when clicked, so no Click handler is
            // needed.
            ok.DialogResult = DialogResult.OK;
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            bar.Controls.Add(ok);
            // Using the same button for both Accept and Cancel means Enter and Escape each close
            // the dialog with the OK result.
            AcceptButton = ok;
            CancelButton = ok;

            // Content is written after the controls exist, because Add writes into _rtb with the
            // fonts created above.
            BuildContent();
            // Appending leaves the caret at the end of the text, which would scroll the view to
            // the oldest versions. Moving the caret to 0 and scrolling to it opens the dialog at
            // the header and the newest entry.
            _rtb.SelectionStart = 0;
            _rtb.SelectionLength = 0;
            _rtb.ScrollToCaret();

            // Runs even when another control has focus, thanks to KeyPreview. Close ends the modal
            // loop, and ShowLog's using block then disposes the form.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        /// <summary>
        /// The collapsed selection is placed at the very end first, because the font and colour set
        /// next apply to text inserted at the caret. Appending before setting them would leave the
        /// new run in whatever format the caret already had. Each call therefore produces one run
        /// with exactly its own font and colour.
        /// </summary>
        void Add(string text, Font font, Color color)
        {
            _rtb.SelectionStart = _rtb.TextLength;
            _rtb.SelectionLength = 0;
            _rtb.SelectionFont = font;
            _rtb.SelectionColor = color;
            _rtb.AppendText(text);
        }

        void BuildContent()
        {
            Add("TrayDock 版本更新 / 修复记录\n", _h1, Color.FromArgb(120, 160, 255));
            Add("当前版本 v" + Current + "\u3000（一个版本一条，新的在上面）\n", _note,
                Color.FromArgb(146, 152, 170));

            // Entries is built once for this dialog. Its order, newest first, is kept exactly as
            // it is.
            var entries = Entries();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                // The leading newline separates each block from the previous one, including from
                // the header line for the first entry.
                Add("\nv" + e.Ver + "\u3000", _ver, Color.FromArgb(120, 160, 255));
                Add(e.Date + "\n", _note, Color.FromArgb(146, 152, 170));
                // An entry with an empty Lines array skips this loop, leaving only its heading
                // line.
                for (int k = 0; k < e.Lines.Length; k++)
                    Add("\u3000· " + e.Lines[k] + "\n", _body, Color.FromArgb(206, 210, 222));
            }
            // A footnote is appended after the last, oldest entry, in the small font with a dimmer
            // grey than the dates so it stands apart from the entries.
            Add("\n说明：v1.0～v1.3 的日期按源码备份时间整理，v1.4 起为逐版本修复记录。\n", _note,
                Color.FromArgb(120, 126, 140));
        }
    }
}
