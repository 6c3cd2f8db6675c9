using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WxEmojiSearch {
    /// <summary>最近搜索的词，存成每行一个。顺带清理剪贴板文件夹里的临时文件。</summary>
    internal static class HistoryStore {
        /// <summary>
        /// Caps both Load and Save, so at most 12 terms are ever kept and any extra lines are
        /// dropped.
        /// </summary>
        internal const int MaxHistory = 12;

        internal static string DataDirectory {
            get { return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "微信表情搜索"); }
        }

        internal static string ClipboardDirectory {
            get { return Path.Combine(DataDirectory, "clipboard"); }
        }

        private static string HistoryPath {
            get { return Path.Combine(DataDirectory, "history.txt"); }
        }

        /// <summary>
        /// Keeps the first of any case-insensitive duplicates. A read error returns whatever was
        /// collected so far instead of throwing.
        /// </summary>
        internal static List<string> Load() {
            List<string> result = new List<string>();
            try {
                if (!File.Exists(HistoryPath)) return result;
                foreach (string raw in File.ReadAllLines(HistoryPath, Encoding.UTF8)) {
                    string term = Clean(raw);
                    if (term.Length == 0) continue;
                    if (result.Exists(delegate(string x) {
                        return string.Equals(x, term, StringComparison.OrdinalIgnoreCase);
                    })) continue;
                    result.Add(term);
                    if (result.Count >= MaxHistory) break;
                }
            } catch { }
            return result;
        }

        /// <summary>
        /// A null list writes an empty file. Writing to a .tmp file first leaves the old history
        /// untouched until the new text is fully written.
        /// </summary>
        internal static void Save(List<string> items) {
            try {
                Directory.CreateDirectory(DataDirectory);
                List<string> cleaned = new List<string>();
                if (items != null) {
                    foreach (string raw in items) {
                        string term = Clean(raw);
                        if (term.Length == 0) continue;
                        if (cleaned.Exists(delegate(string x) {
                            return string.Equals(x, term, StringComparison.OrdinalIgnoreCase);
                        })) continue;
                        cleaned.Add(term);
                        if (cleaned.Count >= MaxHistory) break;
                    }
                }
                string temp = HistoryPath + ".tmp";
                File.WriteAllLines(temp, cleaned.ToArray(), new UTF8Encoding(false));
                // File.Move throws when the target already exists, so the old file is removed
                // first.
                if (File.Exists(HistoryPath)) File.Delete(HistoryPath);
                File.Move(temp, HistoryPath);
            } catch { }
        }

        /// <summary>去掉换行和多余空格，作为搜索框里的一个词。</summary>
        internal static string Clean(string value) {
            if (string.IsNullOrEmpty(value)) return "";
            // Line breaks and tabs become spaces so each term stays on one line of the history
            // file.
            value = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            while (value.Contains("  ")) value = value.Replace("  ", " ");
            // Trimmed again because the 60-character cut can end on a space.
            if (value.Length > 60) value = value.Substring(0, 60).Trim();
            return value;
        }

        /// <summary>剪贴板文件夹里超过一周的临时图片，清掉。</summary>
        internal static void CleanupClipboard() {
            try {
                if (!Directory.Exists(ClipboardDirectory)) return;
                DateTime cutoff = DateTime.UtcNow.AddDays(-7);
                foreach (string file in Directory.GetFiles(ClipboardDirectory, "wxemoji_*")) {
                    // A per-file catch skips a locked or vanished file, and the rest are still
                    // checked.
                    try {
                        if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                    } catch { }
                }
            } catch { }
        }
    }
}
