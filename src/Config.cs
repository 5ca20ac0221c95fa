// 配置模型：分类、项目、快捷键和面板设置（JavaScriptSerializer 读写 config.json）
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TrayDock {
    // 一个磁贴：窗口项 / 启动项 / 文件夹 / 文档 / 网址
    public class Item {
        public string Id;
        public string Name = "";
        public string Kind = "window";     // window | launch | folder | doc | site
        public string Path = "";
        public string Args = "";
        public string Process = "";
        public string Mode = "hide";       // hide = 连窗口一起隐藏；taskbar = 只隐藏任务栏图标
        public int Pid;                    // 0 = 按进程名管理
        public string App = "";            // 网址项：打开它的浏览器 exe
        public Item() { Id = NewId(); }
        public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }
        // 有进程名就能隐藏
        [ScriptIgnore] public bool CanHide { get { return !string.IsNullOrEmpty(Process); } }
    }

    public class Category {
        public string Name = "";
        public List<Item> Items = new List<Item>();
        public bool Collapsed;
        public HotkeyCfg CaptureKey = new HotkeyCfg();
        public HotkeyCfg HideKey = new HotkeyCfg();
        public HotkeyCfg ShowKey = new HotkeyCfg();
    }

    // 组合键；Key 是 Keys 枚举名（"Space"、"H"、"D1"），空 = 未设置
    public class HotkeyCfg {
        public bool Ctrl, Alt, Shift, Win;
        public string Key = "";
        public HotkeyCfg() { }
        public HotkeyCfg(bool ctrl, bool alt, bool shift, bool win, string key) { Ctrl = ctrl; Alt = alt; Shift = shift; Win = win; Key = key ?? ""; }
        public HotkeyCfg Clone() { return new HotkeyCfg(Ctrl, Alt, Shift, Win, Key); }
        [ScriptIgnore] public bool IsEmpty { get { return KeyCode == Keys.None; } }
        // MOD_ALT 1 / MOD_CONTROL 2 / MOD_SHIFT 4 / MOD_WIN 8
        [ScriptIgnore] public uint Modifiers { get { return (Alt ? 1u : 0) | (Ctrl ? 2u : 0) | (Shift ? 4u : 0) | (Win ? 8u : 0); } }
        [ScriptIgnore] public Keys KeyCode {
            get { Keys k; return !string.IsNullOrEmpty(Key) && Enum.TryParse(Key, true, out k) ? k : Keys.None; }
        }
        public override string ToString() {
            if (IsEmpty) return "未设置";
            return (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (Win ? "Win+" : "") + Key;
        }
    }

    public class PanelCfg {
        public string Theme = "dark";      // dark | light
        public int Width = 360, Height = 720;
        public bool TopMost = true, AutoFit = true;
        public bool AutoHide, AutoHideOnStart, AutoHideNew;
        public int HideDelay = 600;        // 鼠标离开多少毫秒后收起
        public bool ShowWelcome = true;
        public bool FreePos;
        public int X, Y;
        public string Edge = "right";      // right | left
        public int OffsetY = -1;           // 负数 = 垂直居中
    }

    public class OptionsCfg {
        public bool RestoreWindowPos = true;
        public bool RestoreOpensClosed = true;
    }

    public class Config {
        public List<Category> Categories = new List<Category>();
        public HotkeyCfg Hotkey = new HotkeyCfg(true, true, false, false, "Space");
        public HotkeyCfg HideAllHotkey = new HotkeyCfg(true, true, true, false, "H");
        public PanelCfg Panel = new PanelCfg();
        public OptionsCfg Options = new OptionsCfg();
        public bool UpdateCheck = true;
        public string UpdateUrl = "https://203.0.113.10:8080/traydock/update/latest.json";
        public string SkippedVersion = "";

        public static Config CreateDefault() {
            var c = new Config();
            c.Categories.Add(new Category { Name = "常用" });
            return c;
        }

        // 把项目挪到 toCat 的 before 位置（before 按挪动前的列表计）；挪不了返回 false
        public bool MoveItem(Item it, int toCat, int before) {
            if (it == null || toCat < 0 || toCat >= Categories.Count) return false;
            for (int ci = 0; ci < Categories.Count; ci++) {
                int idx = Categories[ci].Items.IndexOf(it);
                if (idx < 0) continue;
                Categories[ci].Items.RemoveAt(idx);
                if (ci == toCat && before > idx) before--;
                var dst = Categories[toCat].Items;
                dst.Insert(Math.Max(0, Math.Min(before, dst.Count)), it);
                return true;
            }
            return false;
        }
    }
}
