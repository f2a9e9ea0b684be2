using System.Drawing;
using System.Windows.Forms;

namespace Cong_GDBHYT
{
    /// <summary>
    /// A message box that closes itself after the timeout and then returns the given result.
    /// It is a plain form, so it needs no Windows API.
    /// </summary>
    public static class AutoClosingMessageBox
    {
        // The buttons of each MessageBoxButtons value, in the enum's order.
        static readonly DialogResult[][] cac_nut =
        {
            new[] { DialogResult.OK },
            new[] { DialogResult.OK, DialogResult.Cancel },
            new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore },
            new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel },
            new[] { DialogResult.Yes, DialogResult.No },
            new[] { DialogResult.Retry, DialogResult.Cancel },
        };

        public static DialogResult Show(string text, string caption, int timeout, MessageBoxButtons buttons, DialogResult timeoutResult)
        {
            using (Form hop_thoai = new Form())
            using (Timer dong_ho = new Timer())
            {
                hop_thoai.Text = caption;
                hop_thoai.StartPosition = FormStartPosition.CenterScreen;
                hop_thoai.ClientSize = new Size(360, 90);
                hop_thoai.Controls.Add(new Label { Text = text, Location = new Point(12, 12), Size = new Size(336, 40) });
                int x = 12;
                foreach (DialogResult ket_qua in cac_nut[(int)buttons])
                {
                    hop_thoai.Controls.Add(new Button { Text = ket_qua.ToString(), DialogResult = ket_qua, Location = new Point(x, 56) });
                    x += 84;
                }
                bool het_gio = false;
                dong_ho.Interval = timeout;
                dong_ho.Tick += (s, e) => { het_gio = true; hop_thoai.Close(); };
                dong_ho.Start();
                DialogResult chon = hop_thoai.ShowDialog();
                return het_gio ? timeoutResult : chon;
            }
        }
    }
}
