using System.Windows.Forms;

namespace WxFav
{
    // 程序的消息框
    static class AssistantMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }

    // 程序窗口的基类；用系统标题栏，自绘标题区高度为 0
    internal class AssistantWindow : Form
    {
        protected int ChromeHeight { get { return 0; } }
    }

    // 程序的扁平按钮
    internal class AssistantButton : Button
    {
        public AssistantButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Cursor = Cursors.Hand;
        }
    }
}
