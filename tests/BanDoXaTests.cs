/*
 * Tests for BanDoXa that check results by measuring pixels, not by reusing its private math. Px
 * and Py redo the Web-Mercator world-pixel formulas on their own, and Khung boxes the pixels that
 * match a colour test. The first test starts a local Python tile server on a free loopback port
 * and points BienNen at it. It then checks that TaiNen's mosaic is tile-aligned and covers the
 * boundary, that Ve paints it, and that source 0 opens no connection. The second test draws with
 * no background and with a plain green tile at two zoom levels.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Pvtdl;
using Xunit;

namespace Pvtdl.Tests
{
    // Bản đồ: tải nền từ máy thay thế trong stubs/, và vẽ.
    public class BanDoXaTests
    {
        /// <summary>
        /// The colour Ve clears to; a pixel with no boundary, centre, label or tile on it keeps
        /// exactly this value.
        /// </summary>
        static readonly Color Nen = Color.FromArgb(238, 236, 230);

        /// <summary>
        /// Port 0 makes the OS pick a free loopback port; the listener is stopped before returning,
        /// so the number is free but nothing listens on it.
        /// </summary>
        internal static int CongTrong()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        static Process ChayMayNen(int cong)
        {
            // Climbs parent directories from the test output folder until one contains
            // stubs/nen_anh.py.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "nen_anh.py"))) d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(d, "stubs", "nen_anh.py") + "\" " + cong) { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart (about 10 s), and returns as soon as a TCP
            // connect to the port succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", cong)) return p; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new Exception("máy nền không chạy");
        }

        /// <summary>
        /// World pixel x at zoom z on a 256·2^z wide map; for example, longitude 0 at zoom 0 gives
        /// 128.
        /// </summary>
        static double Px(double lon, int z) { return (lon + 180) / 360 * 256 * (1 << z); }
        /// <summary>
        /// World pixel y at zoom z; latitude 0 at zoom 0 gives 128, and northern latitudes give
        /// smaller y.
        /// </summary>
        static double Py(double lat, int z)
        {
            double s = Math.Sin(lat * Math.PI / 180);
            return (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * 256 * (1 << z);
        }

        // Khung chữ nhật của các điểm ảnh thoả điều kiện.
        static Rectangle Khung(Bitmap b, Func<Color, bool> f)
        {
            // The box starts inverted; x1 still at -1 means no pixel matched, giving
            // Rectangle.Empty, otherwise right and bottom are made exclusive with +1.
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                    if (f(b.GetPixel(x, y))) { x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y); }
            return x1 < 0 ? Rectangle.Empty : Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
        }
        /// <summary>
        /// Matches the opaque boundary pen (214,32,32); the 50-alpha fill over the pale background
        /// keeps green far above 80, so it does not count.
        /// </summary>
        static bool Do(Color c) { return c.R > 180 && c.G < 80 && c.B < 80; }
        /// <summary>
        /// Matches the Gold centre dot (255,215,0).
        /// </summary>
        static bool Vang(Color c) { return c.R > 240 && c.G > 200 && c.B < 40; }

        [Fact]
        public void TaiNen_TuMayThayThe_GhepODuPhuDonVi_Nguon0KhongTai()
        {
            TinhHc th = CongViecTests.Mau();
            DonViHc dv = CongViecTests.DonVi(th, "phuong-an-binh");
            int cong = CongTrong();
            string cu = Environment.GetEnvironmentVariable(BanDoXa.BienNen);
            Process may = ChayMayNen(cong);
            try
            {
                Environment.SetEnvironmentVariable(BanDoXa.BienNen, "http://127.0.0.1:" + cong);
                // Source 1 passes through DiaChi, which swaps scheme and host for the BienNen
                // value, so every tile request reaches the local server.
                BanDoXa.Anh.Manh m = BanDoXa.TaiNen(dv, 1);
                Assert.NotNull(m.Anh);
                // Size and origin must be whole multiples of 256, because the mosaic is built from
                // whole tiles starting at a tile corner.
                Assert.Equal(0, m.Anh.Width % 256);
                Assert.Equal(0, m.Anh.Height % 256);
                Assert.Equal(0, m.X0 % 256);
                Assert.Equal(0, m.Y0 % 256);
                double[] r = dv.RanhGioi[0];
                // Every vertex of the first ring, turned into world pixels at the chosen zoom,
                // must fall inside the mosaic.
                for (int i = 0; i < r.Length; i += 2)
                {
                    Assert.InRange(Px(r[i + 1], m.Zoom), m.X0, m.X0 + m.Anh.Width);
                    Assert.InRange(Py(r[i], m.Zoom), m.Y0, m.Y0 + m.Anh.Height);
                }
                // Bàn cờ của máy thay thế: hai ô kề nhau khác màu.
                Assert.NotEqual(m.Anh.GetPixel(128, 128), m.Anh.GetPixel(384, 128));
                // Pixel (2,2) lies in the margin around the boundary box, so it must show a tile
                // colour and not the plain background; either checker colour is accepted.
                using (Bitmap b = BanDoXa.Ve(m, th, dv, 1, 400, 300))
                    Assert.True(b.GetPixel(2, 2) == m.Anh.GetPixel(0, 0) || b.GetPixel(2, 2) == m.Anh.GetPixel(300, 0));
            }
            finally { may.Kill(); may.WaitForExit(); }
            // Nguồn 0 không hỏi máy chủ nào.
            var nghe = new TcpListener(IPAddress.Loopback, 0); nghe.Start();
            try
            {
                // The listener is never accepted, so Pending turns true only if a connection
                // arrives; it stays false when source 0 returns an empty Manh before any request.
                Environment.SetEnvironmentVariable(BanDoXa.BienNen, "http://127.0.0.1:" + ((IPEndPoint)nghe.LocalEndpoint).Port);
                Assert.Null(BanDoXa.TaiNen(dv, 0).Anh);
                Assert.False(nghe.Pending());
            }
            finally { nghe.Stop(); Environment.SetEnvironmentVariable(BanDoXa.BienNen, cu); }
        }

        [Fact]
        public void Ve_RanhDungCho_CoVaKhongCoNen()
        {
            TinhHc th = CongViecTests.Mau();
            DonViHc dv = CongViecTests.DonVi(th, "xa-yen-son");
            // Source 0 and a default Manh: Ve draws boundary, centre and labels on the plain
            // background.
            using (Bitmap b = BanDoXa.Ve(default(BanDoXa.Anh.Manh), th, dv, 0, 400, 400))
            {
                Rectangle ranh = Khung(b, Do), tam = Khung(b, Vang);
                // Khung ranh nằm giữa ảnh, tỉ lệ cạnh theo Mercator, tâm nằm trong ranh.
                Assert.InRange(ranh.Left + ranh.Right - 400, -3, 3);
                // Left+Right−400 near zero means the box is centred horizontally; the same test on
                // Top+Bottom checks vertical centring.
                Assert.InRange(ranh.Top + ranh.Bottom - 400, -3, 3);
                // Width/height of a 105.91–105.955 longitude by 20.26–20.30 latitude box in
                // Mercator pixels. Ve uses one scale k on both axes, so the drawn box must keep
                // this ratio within 0.03.
                double tiLe = (Px(105.955, 0) - Px(105.91, 0)) / (Py(20.26, 0) - Py(20.30, 0));
                Assert.InRange((double)ranh.Width / ranh.Height, tiLe - 0.03, tiLe + 0.03);
                Assert.True(ranh.Contains(tam));
                // (3,3) is inside the Le margin, where nothing is drawn without a background.
                Assert.Equal(Nen.ToArgb(), b.GetPixel(3, 3).ToArgb());
            }
            // Một ô nền xanh chứa tâm, ở mức 13 và ở mức 14 (ảnh gấp đôi): cùng một chỗ trên bản đồ.
            Rectangle[] xanh = new Rectangle[2];
            for (int j = 0; j < 2; j++)
            {
                int z = 13 + j, co = 256 << j;
                // The tile index comes from zoom 13 and is multiplied by 256 or 512. For index t,
                // X0 is t·256 at zoom 13 and t·512 at zoom 14, which is the same map corner.
                double x0 = Math.Floor(Px(dv.KinhDo.Value, 13) / 256) * co, y0 = Math.Floor(Py(dv.ViDo.Value, 13) / 256) * co;
                var anh = new Bitmap(co, co);
                using (Graphics g = Graphics.FromImage(anh)) g.Clear(Color.FromArgb(0, 160, 0));
                using (Bitmap b = BanDoXa.Ve(new BanDoXa.Anh.Manh { Anh = anh, Zoom = z, X0 = x0, Y0 = y0 }, th, dv, 1, 400, 400))
                {
                    xanh[j] = Khung(b, c => c.R < 30 && c.G > 140 && c.B < 30);
                    Assert.True(xanh[j].Contains(Khung(b, Vang)));
                    // The tile must not fill the frame, so its edges stay visible for the
                    // comparison below.
                    Assert.True(xanh[j].Width < 400 || xanh[j].Height < 400);
                }
            }
            // Matching left and bottom edges within 2 px shows that Ve divides by 256·2^Zoom, so
            // the same place lands in the same spot at either zoom.
            Assert.InRange(xanh[1].Left - xanh[0].Left, -2, 2);
            Assert.InRange(xanh[1].Bottom - xanh[0].Bottom, -2, 2);
        }
    }
}
