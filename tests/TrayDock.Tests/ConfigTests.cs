/*
 * Exercises the config model and its store without a window: item moves in memory, Load filling
 * defaults for a missing, broken or partial file through a redirected Store.OverrideDir, hotkey
 * text and modifier masks, and the --movec command run in a copied exe, which must save the move
 * and log each category. Abc builds the shared starting point: category A with a, b and c, and an
 * empty category B.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TrayDock.Tests {
    public class ConfigTests {
        static Config Abc() {
            var c = new Config();
            c.Categories.Add(new Category { Name = "A", Items = new List<Item> { new Item { Name = "a" }, new Item { Name = "b" }, new Item { Name = "c" } } });
            c.Categories.Add(new Category { Name = "B" });
            return c;
        }
        /// <summary>
        /// Joins item names with '|' so a whole order is compared in one assert; an empty category
        /// gives an empty string.
        /// </summary>
        static string Names(Category c) { return string.Join("|", c.Items.Select(i => i.Name)); }

        [Fact]
        public void MoveItemFollowsTheInsertionIndexThePanelComputes() {
            var c = Abc();
            // The target index counts positions in the list before the item is taken out, so a
            // moved from 0 to 2 ends up in front of c and gives b|a|c.
            Assert.True(c.MoveItem(c.Categories[0].Items[0], 0, 2));   // a 放到 c 前面
            Assert.Equal("b|a|c", Names(c.Categories[0]));
            Assert.True(c.MoveItem(c.Categories[0].Items[2], 0, 0));   // c 放到最前
            Assert.Equal("c|b|a", Names(c.Categories[0]));
            Assert.True(c.MoveItem(c.Categories[0].Items[1], 1, 0));   // b 换到另一个分类
            Assert.Equal("c|a", Names(c.Categories[0]));
            Assert.Equal("b", Names(c.Categories[1]));
            Assert.False(c.MoveItem(c.Categories[0].Items[0], 2, 0));  // 没有这个分类
            Assert.False(c.MoveItem(new Item { Name = "x" }, 0, 0));   // 不在配置里的项目
            // Neither refused move touched category A.
            Assert.Equal("c|a", Names(c.Categories[0]));
        }

        [Fact]
        public void LoadGivesDefaultsForMissingBrokenAndPartialFiles() {
            // The directory is only named, not created, so the first Load finds no folder at all;
            // the finally block resets OverrideDir for later tests.
            string d = Path.Combine(Path.GetTempPath(), "td-store-" + System.Guid.NewGuid().ToString("N"));
            Store.OverrideDir = d;
            try {
                var c = Store.Load();                                    // 没有文件
                Assert.Single(c.Categories);
                Assert.Equal("Ctrl+Alt+Space", c.Hotkey.ToString());
                Directory.CreateDirectory(d);
                File.WriteAllText(Store.File, "{ not json");
                Assert.Single(Store.Load().Categories);                 // 坏文件
                File.WriteAllText(Store.File, "{\"Categories\":[{\"Name\":\"工作\",\"Items\":[{\"Name\":\"n\",\"Process\":\"notepad\"}]}],\"Panel\":{\"Theme\":\"light\"}}");
                c = Store.Load();                                        // 缺字段：补默认值，其余保留
                Assert.Equal("工作", c.Categories[0].Name);
                var it = c.Categories[0].Items[0];
                // Load fills a missing Id with a non-empty value, and the save and reload below
                // show that this Id is written out and not made anew on each load.
                Assert.False(string.IsNullOrEmpty(it.Id));
                Assert.True(it.CanHide);
                Assert.Equal("hide", it.Mode);
                Assert.Equal("light", c.Panel.Theme);
                Assert.Equal(360, c.Panel.Width);
                Assert.True(c.Options.RestoreWindowPos);
                Assert.Equal("Ctrl+Alt+Shift+H", c.HideAllHotkey.ToString());
                Assert.True(Store.Save(c));
                Assert.Equal(it.Id, Store.Load().Categories[0].Items[0].Id);
            } finally { Store.OverrideDir = null; }
        }

        [Fact]
        public void HotkeyTextAndModifiers() {
            var hk = new HotkeyCfg(true, false, true, false, "D1");
            Assert.Equal("Ctrl+Shift+D1", hk.ToString());
            Assert.Equal(6u, hk.Modifiers);
            Assert.Equal(System.Windows.Forms.Keys.D1, hk.KeyCode);
            // The mask adds one flag per chosen modifier: Ctrl+Shift above gives 6, and the second
            // and fourth switches here give 9.
            Assert.Equal(9u, new HotkeyCfg(false, true, false, true, "F2").Modifiers);
            Assert.True(new HotkeyCfg().IsEmpty);
        }

        [Fact]
        public void MovecModeSavesTheMoveAndLogsEachCategory() {
            string d = Exe.NewDir(true);
            Directory.CreateDirectory(Path.Combine(d, "data"));
            var c = Abc(); c.Categories[0].Name = "甲"; c.Categories[1].Name = "乙";
            File.WriteAllText(Path.Combine(d, "data", "config.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(c));
            // The four numbers act as source category, item, target category and insertion index,
            // as the log shows: a leaves 甲 for the front of 乙.
            Exe.Run(d, "--movec=0,0,1,0");
            string log = Exe.Diag(d);
            Assert.Contains("ok=True", log);
            Assert.Contains("cat0 甲: b|c|", log);
            Assert.Contains("cat1 乙: a|", log);
            string saved = File.ReadAllText(Path.Combine(d, "data", "config.json"));
            // Category 0 has no item 9, so the run reports ok=False and the config file must stay
            // byte-for-byte the same.
            Exe.Run(d, "--movec=0,9,1,0");
            Assert.Contains("ok=False", Exe.Diag(d));
            Assert.Equal(saved, File.ReadAllText(Path.Combine(d, "data", "config.json")));
        }
    }
}
