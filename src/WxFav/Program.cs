/*
 * Appends each exception, with a timestamp, to error.log in Config.AppDir.
 */
using System;

namespace WxFav {
static class Program {
    // 写错误日志
    internal static void Log(Exception ex) {
        // Logging failures are swallowed, so they do not reach the caller.
        try {
            System.IO.Directory.CreateDirectory(Config.AppDir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(Config.AppDir, "error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + ex + "\r\n\r\n",
                System.Text.Encoding.UTF8);
        } catch { }
    }
}
}
