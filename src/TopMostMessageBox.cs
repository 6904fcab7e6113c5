using System.Windows.Forms;

namespace CommonData.Goldminer
{
    /// <summary>
    /// A MessageBox owned by a top-most form, so it stays above every other window.
    /// </summary>
    public static class TopMostMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (Form owner = new Form { TopMost = true })
            {
                return MessageBox.Show(owner, text, caption, buttons, icon);
            }
        }
    }
}
