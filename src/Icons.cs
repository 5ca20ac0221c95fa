// 文件关联图标
using System.Drawing;

namespace TrayDock {
    public static class Icons {
        public static Image FromPath(string path) {
            try {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
                using (Icon ico = Icon.ExtractAssociatedIcon(path)) return ico == null ? null : ico.ToBitmap();
            } catch { return null; }
        }
    }
}
