// 面板配色：夜晚（默认）/ 明亮两套
using System.Drawing;

namespace TrayDock {
    public static class Palette {
        public static Color Bg, Text, Dim, Border, Divider, BannerText, BannerBg, SectionText, EmptyText;
        public static Color MemberGood, MemberWarn;
        public static Color TileBg, TileHover, TileText;
        public static Color DotOff, DotOn, DotHidden;
        public static Color BtnHover, BtnText, BtnDisabled;

        static Palette() { Apply(false); }

        public static void Apply(bool light) {
            if (light) {
                Bg = Color.FromArgb(236, 238, 243); Text = Color.FromArgb(28, 32, 42); Dim = Color.FromArgb(104, 110, 126);
                Border = Color.FromArgb(196, 200, 212); Divider = Color.FromArgb(210, 214, 224);
                BannerText = Color.FromArgb(122, 72, 0); BannerBg = Color.FromArgb(255, 236, 200);
                SectionText = Color.FromArgb(70, 90, 150); EmptyText = Color.FromArgb(140, 146, 160);
                MemberGood = Color.FromArgb(24, 140, 72); MemberWarn = Color.FromArgb(200, 96, 20);
                TileBg = Color.White; TileHover = Color.FromArgb(222, 230, 250); TileText = Color.FromArgb(36, 40, 52);
                BtnHover = Color.FromArgb(214, 220, 234); BtnText = Color.FromArgb(60, 66, 84); BtnDisabled = Color.FromArgb(184, 188, 200);
            } else {
                Bg = Color.FromArgb(24, 26, 32); Text = Color.FromArgb(235, 238, 245); Dim = Color.FromArgb(146, 152, 170);
                Border = Color.FromArgb(60, 64, 76); Divider = Color.FromArgb(48, 52, 62);
                BannerText = Color.FromArgb(255, 214, 150); BannerBg = Color.FromArgb(70, 52, 24);
                SectionText = Color.FromArgb(130, 160, 230); EmptyText = Color.FromArgb(110, 116, 132);
                MemberGood = Color.FromArgb(96, 210, 140); MemberWarn = Color.FromArgb(240, 160, 80);
                TileBg = Color.FromArgb(36, 39, 48); TileHover = Color.FromArgb(52, 57, 72); TileText = Color.FromArgb(214, 218, 228);
                BtnHover = Color.FromArgb(50, 54, 66); BtnText = Color.FromArgb(196, 202, 216); BtnDisabled = Color.FromArgb(78, 82, 94);
            }
            DotOff = Color.FromArgb(140, 144, 154); DotOn = Color.FromArgb(60, 200, 100); DotHidden = Color.FromArgb(245, 150, 40);
        }
    }
}
