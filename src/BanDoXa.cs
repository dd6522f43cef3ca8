using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;

namespace Pvtdl
{
    /// <summary>
    /// Bản đồ vị trí đơn vị cấp xã: tải nền ảnh (ô 256 px, Web-Mercator), ghép lại,
    /// rồi vẽ ranh giới, tâm và tên đơn vị lên trên.
    /// </summary>
    internal static class BanDoXa
    {
        /// <summary>Tên nguồn nền hiện trong ô chọn; chỉ số trùng với MauNguon.</summary>
        public static readonly string[] TenNguon =
        {
            "Không nền", "OpenStreetMap", "OpenTopoMap", "Esri World Imagery (ảnh vệ tinh)"
        };

        // Mẫu địa chỉ ô nền: {z} mức phóng, {x} cột, {y} hàng (Esri xếp z/y/x).
        static readonly string[] MauNguon =
        {
            null,
            "https://tile.openstreetmap.org/{z}/{x}/{y}.png",
            "https://a.tile.opentopomap.org/{z}/{x}/{y}.png",
            "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}"
        };

        /// <summary>Biến môi trường thay scheme + host của mọi mẫu, ví dụ http://127.0.0.1:8765.</summary>
        public const string BienNen = "PVTDL_NEN_ANH";

        const int O = 256, RongNen = 1600, CaoNen = 1200, ZoomToiDa = 18, Le = 24;

        public static class Anh
        {
            /// <summary>Nền đã ghép: góc trên-trái ở điểm ảnh thế giới (X0, Y0) của mức Zoom.</summary>
            public struct Manh
            {
                public Bitmap Anh;
                public int Zoom;
                public double X0, Y0;
            }
        }

        /// <summary>"phường An Bình" → "Phường An Bình".</summary>
        public static string HoaDau(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpper(s[0], SoanVitri.Vi) + s.Substring(1);
        }

        // ---------- Web-Mercator chuẩn hoá (0..1) ----------
        static double Mx(double lon) { return (lon + 180.0) / 360.0; }
        static double My(double lat)
        {
            double s = Math.Sin(lat * Math.PI / 180.0);
            return 0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI);
        }

        // Khung của đơn vị theo toạ độ chuẩn hoá, đã nới lề. Không ranh thì lấy vài km quanh tâm.
        static bool Khung(DonViHc dv, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            List<double> ds = new List<double>();
            if (dv.RanhGioi != null)
                foreach (double[] r in dv.RanhGioi)
                    for (int i = 0; i + 1 < r.Length; i += 2) { ds.Add(Mx(r[i + 1])); ds.Add(My(r[i])); }
            if (ds.Count == 0 && dv.ViDo.HasValue && dv.KinhDo.HasValue)
            {
                double d = 0.025;   // ≈ 2,7 km
                ds.Add(Mx(dv.KinhDo.Value - d)); ds.Add(My(dv.ViDo.Value + d));
                ds.Add(Mx(dv.KinhDo.Value + d)); ds.Add(My(dv.ViDo.Value - d));
            }
            if (ds.Count == 0) return false;
            for (int i = 0; i + 1 < ds.Count; i += 2)
            {
                x0 = Math.Min(x0, ds[i]); x1 = Math.Max(x1, ds[i]);
                y0 = Math.Min(y0, ds[i + 1]); y1 = Math.Max(y1, ds[i + 1]);
            }
            // Lề 8% mỗi phía, và không nhỏ hơn khoảng 200 m.
            double px = Math.Max((x1 - x0) * 0.08, 5e-6), py = Math.Max((y1 - y0) * 0.08, 5e-6);
            x0 -= px; x1 += px; y0 -= py; y1 += py;
            return true;
        }

        static string DiaChi(int nguon, int z, int x, int y)
        {
            string u = MauNguon[nguon].Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
            string thay = Environment.GetEnvironmentVariable(BienNen);
            if (!string.IsNullOrEmpty(thay))
                u = thay.TrimEnd('/') + u.Substring(u.IndexOf('/', u.IndexOf("://", StringComparison.Ordinal) + 3));
            return u;
        }

        static byte[] TaiO(string url)
        {
            HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
            rq.UserAgent = "PVTDL/" + Ban.PhienBan + " (vi tri dia ly don vi hanh chinh cap xa)";
            rq.Timeout = 15000; rq.ReadWriteTimeout = 15000;
            using (WebResponse rs = rq.GetResponse())
            using (Stream st = rs.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                st.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Tải và ghép nền (chạy trên luồng phụ). Nguồn 0, đơn vị không toạ độ hoặc không ô nào
        /// tải được → Manh rỗng.
        /// </summary>
        public static Anh.Manh TaiNen(DonViHc dv, int nguon)
        {
            double x0, y0, x1, y1;
            if (nguon <= 0 || nguon >= MauNguon.Length || dv == null || !Khung(dv, out x0, out y0, out x1, out y1))
                return default(Anh.Manh);
            // Mức phóng lớn nhất mà khung lọt trong khoảng 1600×1200 điểm ảnh.
            int z = ZoomToiDa;
            while (z > 0 && ((x1 - x0) * O * (1 << z) > RongNen || (y1 - y0) * O * (1 << z) > CaoNen)) z--;
            int so = 1 << z;
            // Phủ cả khung 1600×1200 quanh tâm khung, thêm một ô mỗi phía, để ảnh lưu cỡ lớn và
            // khung bản đồ rộng hơn 4:3 cũng kín nền.
            double cx = (x0 + x1) / 2 * O * so, cy = (y0 + y1) / 2 * O * so, rx = RongNen / 2 + O, ry = CaoNen / 2 + O;
            int tx0 = Math.Max(0, (int)Math.Floor((cx - rx) / O)), tx1 = Math.Min(so - 1, (int)Math.Floor((cx + rx) / O));
            int ty0 = Math.Max(0, (int)Math.Floor((cy - ry) / O)), ty1 = Math.Min(so - 1, (int)Math.Floor((cy + ry) / O));
            int nx = tx1 - tx0 + 1, ny = ty1 - ty0 + 1;
            // Tải song song trên luồng riêng, không chiếm luồng của thread pool.
            byte[][] du = new byte[nx * ny][];
            int tiep = -1;
            Thread[] luong = new Thread[Math.Min(8, du.Length)];
            for (int j = 0; j < luong.Length; j++)
            {
                luong[j] = new Thread(delegate ()
                {
                    int k;
                    while ((k = Interlocked.Increment(ref tiep)) < du.Length)
                        try { du[k] = TaiO(DiaChi(nguon, z, tx0 + k % nx, ty0 + k / nx)); } catch { /* ô lỗi để trống */ }
                }) { IsBackground = true };
                luong[j].Start();
            }
            foreach (Thread t in luong) t.Join();
            Bitmap b = new Bitmap(nx * O, ny * O);
            int coO = 0;
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(Color.FromArgb(230, 230, 225));
                for (int k = 0; k < du.Length; k++)
                {
                    if (du[k] == null) continue;
                    try
                    {
                        using (MemoryStream ms = new MemoryStream(du[k]))
                        using (Image o = Image.FromStream(ms))
                            g.DrawImage(o, (k % nx) * O, (k / nx) * O, O, O);
                        coO++;
                    }
                    catch { }
                }
            }
            if (coO == 0) { b.Dispose(); return default(Anh.Manh); }
            return new Anh.Manh { Anh = b, Zoom = z, X0 = tx0 * O, Y0 = ty0 * O };
        }

        /// <summary>Vẽ bản đồ rong×cao: nền (nếu có), ranh giới, tâm, tên đơn vị và tên nguồn.</summary>
        public static Bitmap Ve(Anh.Manh mt, TinhHc th, DonViHc dv, int nguon, int rong, int cao)
        {
            Bitmap b = new Bitmap(rong, cao);
            float co = Math.Max(1f, Math.Min(rong, cao) / 420f);
            using (Graphics g = Graphics.FromImage(b))
            using (Font fTen = new Font("Segoe UI", 10f * co, FontStyle.Bold))
            using (Font fNho = new Font("Segoe UI", 8f * co))
            {
                g.Clear(Color.FromArgb(238, 236, 230));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                double x0, y0, x1, y1;
                if (dv == null || !Khung(dv, out x0, out y0, out x1, out y1))
                {
                    string s = "Đơn vị này chưa có toạ độ.";
                    SizeF sz = g.MeasureString(s, fNho);
                    g.DrawString(s, fNho, Brushes.DimGray, (rong - sz.Width) / 2, (cao - sz.Height) / 2);
                }
                else
                {
                    // Điểm ảnh = toạ độ chuẩn hoá × k + (ox, oy); khung nằm giữa, cách mép Le.
                    double k = Math.Min((rong - 2 * Le) / (x1 - x0), (cao - 2 * Le) / (y1 - y0));
                    double ox = (rong - (x1 - x0) * k) / 2 - x0 * k, oy = (cao - (y1 - y0) * k) / 2 - y0 * k;
                    if (mt.Anh != null)
                    {
                        double the = (double)O * (1 << mt.Zoom);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(mt.Anh, new RectangleF((float)(mt.X0 / the * k + ox), (float)(mt.Y0 / the * k + oy),
                            (float)(mt.Anh.Width / the * k), (float)(mt.Anh.Height / the * k)));
                        g.PixelOffsetMode = PixelOffsetMode.Default;
                    }
                    if (dv.RanhGioi != null)
                        using (SolidBrush to = new SolidBrush(Color.FromArgb(50, 214, 32, 32)))
                        using (Pen but = new Pen(Color.FromArgb(214, 32, 32), 2.5f * co))
                            foreach (double[] r in dv.RanhGioi)
                            {
                                if (r.Length < 6) continue;
                                PointF[] p = new PointF[r.Length / 2];
                                for (int i = 0; i < p.Length; i++)
                                    p[i] = new PointF((float)(Mx(r[2 * i + 1]) * k + ox), (float)(My(r[2 * i]) * k + oy));
                                g.FillPolygon(to, p);
                                g.DrawPolygon(but, p);
                            }
                    if (dv.ViDo.HasValue && dv.KinhDo.HasValue)
                    {
                        float cx = (float)(Mx(dv.KinhDo.Value) * k + ox), cy = (float)(My(dv.ViDo.Value) * k + oy), rc = 4f * co;
                        g.FillEllipse(Brushes.Gold, cx - rc, cy - rc, 2 * rc, 2 * rc);
                        g.DrawEllipse(Pens.Black, cx - rc, cy - rc, 2 * rc, 2 * rc);
                        VeChu(g, HoaDau(dv.TenDayDu), fTen, cx + rc + 3, cy - fTen.Height);
                        VeChu(g, "tỉnh " + th.Ten, fNho, cx + rc + 3, cy);
                    }
                }
                string nguonTen = nguon >= 0 && nguon < TenNguon.Length ? TenNguon[nguon] : "";
                SizeF sn = g.MeasureString(nguonTen, fNho);
                using (SolidBrush nen = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                    g.FillRectangle(nen, rong - sn.Width - 6, cao - sn.Height - 4, sn.Width + 6, sn.Height + 4);
                g.DrawString(nguonTen, fNho, Brushes.Black, rong - sn.Width - 3, cao - sn.Height - 2);
            }
            return b;
        }

        // Chữ đen viền trắng, đọc được trên cả nền ảnh vệ tinh.
        static void VeChu(Graphics g, string s, Font f, float x, float y)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0) g.DrawString(s, f, Brushes.White, x + dx, y + dy);
            g.DrawString(s, f, Brushes.Black, x, y);
        }
    }
}
