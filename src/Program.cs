/*
 * Starts the Windows Forms application. It sets rendering and networking defaults, loads the
 * administrative data through KhoVitri.Nap and opens FrmVitriDiaLy with it, or shows an error and
 * exits when loading throws or finds no province.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Pvtdl
{
    internal static class Program
    {
        const string TieuDe = "PVTDL – Vị trí địa lý đơn vị hành chính cấp xã";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // These settings apply to the whole process and to later System.Net connections. The
            // limit is only ever raised.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            if (ServicePointManager.DefaultConnectionLimit < 16) ServicePointManager.DefaultConnectionLimit = 16;
            Application.ThreadException += (s, e) => MessageBox.Show("Lỗi: " + e.Exception.Message, TieuDe, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            System.Collections.Generic.List<TinhHc> ds;
            try { ds = KhoVitri.Nap(); }
            catch (Exception ex) { MessageBox.Show("Không đọc được số liệu: " + ex.Message, TieuDe, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (ds.Count == 0) { MessageBox.Show("Không tìm thấy số liệu vị trí địa lý.", TieuDe, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

            Application.Run(new FrmVitriDiaLy(ds));
        }
    }
}
