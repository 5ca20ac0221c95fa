// 配置文件读写：exe 同目录 data\（不可写时改用 %APPDATA%\TrayDock），selftest 用 OverrideDir
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace TrayDock {
    public static class Store {
        public static string OverrideDir;
        static string _dir;

        public static string Dir {
            get {
                if (!string.IsNullOrEmpty(OverrideDir)) return OverrideDir;
                if (_dir == null) _dir = PickDir();
                return _dir;
            }
        }
        public static string File { get { return Path.Combine(Dir, "config.json"); } }

        static string PickDir() {
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            try {
                Directory.CreateDirectory(local);
                string probe = Path.Combine(local, ".write_test");
                System.IO.File.WriteAllText(probe, "");
                System.IO.File.Delete(probe);
                return local;
            } catch {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrayDock");
            }
        }

        // 读不到 / 坏掉 → 默认配置；缺的字段补默认值，其余保留
        public static Config Load() {
            Config c = null;
            try {
                if (System.IO.File.Exists(File))
                    c = new JavaScriptSerializer().Deserialize<Config>(System.IO.File.ReadAllText(File, System.Text.Encoding.UTF8));
            } catch (Exception ex) { Log("config load failed: " + ex.Message); }
            if (c == null) return Config.CreateDefault();
            var d = new Config();
            if (c.Categories == null) c.Categories = d.Categories;
            if (c.Hotkey == null) c.Hotkey = d.Hotkey;
            if (c.HideAllHotkey == null) c.HideAllHotkey = d.HideAllHotkey;
            if (c.Panel == null) c.Panel = d.Panel;
            if (c.Options == null) c.Options = d.Options;
            // 旧版更新源自动迁移到现在的地址
            if (c.UpdateUrl == null || c.UpdateUrl == "http://203.0.113.10:8080/update/latest.json" || c.UpdateUrl == "http://203.0.113.10:8080/traydock/update/latest.json") c.UpdateUrl = d.UpdateUrl;
            if (c.SkippedVersion == null) c.SkippedVersion = "";
            c.Categories.RemoveAll(x => x == null);
            foreach (var cat in c.Categories) {
                if (cat.Items == null) cat.Items = new System.Collections.Generic.List<Item>();
                cat.Items.RemoveAll(x => x == null);
                if (cat.CaptureKey == null) cat.CaptureKey = new HotkeyCfg();
                if (cat.HideKey == null) cat.HideKey = new HotkeyCfg();
                if (cat.ShowKey == null) cat.ShowKey = new HotkeyCfg();
                foreach (var it in cat.Items) if (string.IsNullOrEmpty(it.Id)) it.Id = Item.NewId();
            }
            return c;
        }

        public static bool Save(Config cfg) {
            try {
                Directory.CreateDirectory(Dir);
                System.IO.File.WriteAllText(File, new JavaScriptSerializer().Serialize(cfg), new System.Text.UTF8Encoding(false));
                return true;
            } catch (Exception ex) { Diag.Write("config save failed: " + ex.Message); return false; }
        }

        public static void Log(string s) {
            try {
                Directory.CreateDirectory(Dir);
                System.IO.File.AppendAllText(Path.Combine(Dir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + Environment.NewLine, new System.Text.UTF8Encoding(false));
            } catch { }
        }
    }
}
