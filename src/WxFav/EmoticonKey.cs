using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WxFav
{
    // 新版微信 4 收藏表情(Persist)的密钥：从登录这个账号的微信进程内存里找
    static class EmoticonKey
    {
        public const int NotRunning = 1, OtherAccount = 2, NotFound = 3;

        [StructLayout(LayoutKind.Sequential)]
        struct MemoryInfo
        {
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State, Protect, Type;
        }

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr VirtualQueryEx(IntPtr process, IntPtr address, out MemoryInfo info, IntPtr length);
        [DllImport("kernel32", SetLastError = true)]
        static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);

        public static byte[] Find(Account account, bool sameAccount, Action<string> progress, out int keyIssue,
            List<string> hint, Func<bool> cancelled)
        {
            keyIssue = NotFound;
            try
            {
                // 微信登录的是另一个账号，它的内存里没有这个账号的密钥
                if (!sameAccount) { keyIssue = OtherAccount; return null; }
                Process[] running = Process.GetProcessesByName("Weixin");
                if (running.Length == 0) { keyIssue = NotRunning; return null; }
                List<byte[]> samples = new List<byte[]>();
                foreach (string file in hint)
                {
                    try
                    {
                        byte[] head = new byte[32];
                        using (FileStream s = File.OpenRead(file)) if (s.Read(head, 0, 32) == 32) samples.Add(head);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                foreach (Process process in running)
                {
                    progress("正在读取微信进程 " + process.Id + " 的内存…");
                    byte[] key = Search(process.Id, samples, cancelled);
                    if (key != null) { keyIssue = 0; return key; }
                    if (cancelled()) return null;
                }
            }
            catch (Exception ex) { Program.Log(ex); }
            return null;
        }

        // 候选密钥是内存里连续的 32 位十六进制文本，能把提示文件解出已知图片头的才算
        static byte[] Search(int pid, List<byte[]> samples, Func<bool> cancelled)
        {
            IntPtr process = OpenProcess(0x0410, false, pid);   // QUERY_INFORMATION | VM_READ
            if (process == IntPtr.Zero) return null;
            try
            {
                HashSet<string> tried = new HashSet<string>();
                IntPtr address = IntPtr.Zero;
                MemoryInfo info;
                while (!cancelled() && VirtualQueryEx(process, address, out info, (IntPtr)Marshal.SizeOf(typeof(MemoryInfo))) != IntPtr.Zero)
                {
                    long size = info.RegionSize.ToInt64();
                    // 只看已提交、可读写的私有内存
                    if (info.State == 0x1000 && info.Protect == 0x04 && size <= 64 * 1024 * 1024)
                    {
                        byte[] buffer = new byte[size];
                        IntPtr read;
                        if (ReadProcessMemory(process, info.BaseAddress, buffer, (IntPtr)size, out read))
                        {
                            int run = 0;
                            for (int i = 0; i < read.ToInt64(); i++)
                            {
                                run = IsHex(buffer[i]) ? run + 1 : 0;
                                if (run != 32 || (i + 1 < buffer.Length && IsHex(buffer[i + 1]))) continue;
                                string text = Encoding.ASCII.GetString(buffer, i - 31, 32);
                                if (!tried.Add(text)) continue;
                                byte[] key = Wx.HexToBytes(text);
                                if (Proves(key, samples)) return key;
                            }
                        }
                    }
                    long next = info.BaseAddress.ToInt64() + size;
                    if (size <= 0 || next <= address.ToInt64()) break;
                    address = (IntPtr)next;
                }
                return null;
            }
            finally { CloseHandle(process); }
        }

        static bool IsHex(byte b)
        {
            return (b >= '0' && b <= '9') || (b >= 'a' && b <= 'f');
        }

        static bool Proves(byte[] key, List<byte[]> samples)
        {
            foreach (byte[] sample in samples) if (Wx.SniffExt(Wx.Decrypt(sample, key)) != null) return true;
            return false;
        }
    }
}
