using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WxFav;

namespace WxEmojiSearch
{
    /// <summary>Imports one search hit into YY through the program's YyPortService.</summary>
    internal static class YySearchImport
    {
        internal sealed class Prepared
        {
            internal List<YyAccount> Accounts;
            internal string File;
            internal string ImageId;
        }

        internal static Prepared Prepare(byte[] data, string imageId, CancellationToken token)
        {
            var policy = ImportPolicy.Fetch();
            if (policy == null) throw new ServiceException("微信表情服务配置无效", null);
            var service = YyPortService.Current;
            if (service == null) throw new YyUnavailable("YY 导入服务未启动。");
            var accounts = service.FindAccounts();
            token.ThrowIfCancellationRequested();
            return new Prepared { Accounts = accounts, File = service.Convert(data, policy, token), ImageId = imageId };
        }

        /// <summary>The only account, else the user's choice; null when cancelled.</summary>
        internal static YyAccount SelectAccount(IWin32Window owner, List<YyAccount> accounts)
        {
            if (accounts.Count == 1) return accounts[0];
            using (var dialog = new Form { Text = "选择 YY 账号", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 220) })
            {
                var list = new ListBox { Dock = DockStyle.Top, Height = 170 };
                foreach (var account in accounts) list.Items.Add(account);
                list.SelectedIndex = 0;
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(120, 182, 80, 28) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(210, 182, 80, 28) };
                list.DoubleClick += (a, b) => { dialog.DialogResult = DialogResult.OK; };
                dialog.Controls.Add(list);
                dialog.Controls.Add(ok);
                dialog.Controls.Add(cancel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                return dialog.ShowDialog(owner) == DialogResult.OK ? list.SelectedItem as YyAccount : null;
            }
        }

        internal static string Submit(Prepared prepared, YyAccount account, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return YyPortService.Current.Import(prepared.File, account, "wxemoji_" + prepared.ImageId);
        }

        internal static string ResultText(string outcome)
        {
            return outcome == "exists" ? "YY 里已经有这个表情了" : "已导入 YY，在 YY 的表情面板里就能用";
        }
    }

    /// <summary>Brings the running WeChat window to the front.</summary>
    internal static class WechatActivator
    {
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        internal static bool Activate()
        {
            foreach (var process in Process.GetProcessesByName("Weixin"))
            {
                var window = process.MainWindowHandle;
                if (window == IntPtr.Zero) continue;
                ShowWindow(window, 9); // SW_RESTORE
                return SetForegroundWindow(window);
            }
            return false;
        }
    }
}
