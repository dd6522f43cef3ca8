using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pvtdl {

    // Soạn nội dung phụ lục Vị trí địa lý:
    //   • bảng thống kê số liệu (1 đơn vị = 1 bảng)
    //   • thuyết minh Vị trí địa lý theo trình tự 4 hướng Đông–Tây–Nam–Bắc
    // Dùng chung cho cả tỉnh — đơn vị nào thiếu dữ liệu sẽ ghi "đang cập nhật" để bổ sung.
    internal static class SoanVitri {

        private static readonly string[] HuongChinh = { "Đông", "Tây", "Nam", "Bắc" };

        internal static readonly CultureInfo Vi = LayVi();

        private static CultureInfo LayVi() {
            // If the vi-VN culture cannot be loaded, numbers fall back to invariant separators
            // instead of throwing.
            try { return CultureInfo.GetCultureInfo("vi-VN"); } catch { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Uses vi-VN grouping, so 1234.5 with soLe = 2 gives "1.234,50".
        /// </summary>
        public static string SoThuc(double v, int soLe) { return v.ToString("N" + soLe.ToString(), Vi); }
        public static string SoNguyen(double v) { return v.ToString("N0", Vi); }

        // Toạ độ lưới VN-2000 của tâm đơn vị, theo kinh tuyến trục của tỉnh (x = East, y = North) mét
        public static bool ToaDoVn(TinhHc th, DonViHc u, out double x, out double y) {
            x = y = 0;
            // Returns false with both outputs left at 0 when there is no unit or no latitude, and
            // callers then print "—".
            if (u == null || !u.ViDo.HasValue) return false;
            double n, e;
            // GeoToGrid takes the central meridian in radians and returns east, then north.
            VnGeo.GeoToGrid(u.KinhDo.Value, u.ViDo.Value, th.Lon0 * Math.PI / 180.0, th.K0, out e, out n);
            x = e; y = n;
            return true;
        }

        // Chuỗi giáp nhiều đơn vị: ghép ", " và "và" trước mục cuối → "A, B và C"
        public static string ChuoiGiap(DonViHc u, string huong) {
            List<string> ds = u.Giap(huong);
            if (ds.Count == 0) return "";
            if (ds.Count == 1) return ds[0];
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < ds.Count; i++) {
                // Commas go between items and " và " goes only before the last, so three items
                // give "A, B và C". With one item the name is returned unchanged, and with none
                // the result is "".
                if (i > 0) sb.Append(i == ds.Count - 1 ? " và " : ", ");
                sb.Append(ds[i]);
            }
            return sb.ToString();
        }

        // Tách chuỗi dán vào (" và " / "," / ";") thành các mục giáp
        public static List<string> TachGiap(string s) {
            List<string> r = new List<string>();
            if (string.IsNullOrEmpty(s) || s.Trim().Length == 0) return r;
            // " và " must be replaced before splitting so that all three separators become ';'.
            // With the spaces required, a name that merely contains "và" stays whole. "A, B và C;
            // D" gives [A, B, C, D], and empty or blank pieces are dropped.
            foreach (string p in s.Replace(" và ", ";").Replace(",", ";").Split(';')) {
                string x = p.Trim();
                if (x.Length > 0) r.Add(x);
            }
            return r;
        }

        // Kinh tuyến trục đọc kiểu KTT 108°15'
        public static string KttChu(double lon0) {
            // Whole degrees plus rounded minutes, so 108.25 gives "108°15'" and 105.0 gives "105°"
            // with no minutes part.
            int deg = (int)Math.Floor(lon0);
            int min = (int)Math.Round((lon0 - deg) * 60);
            if (min == 0) return deg.ToString() + "°";
            return deg.ToString() + "°" + min.ToString("00", CultureInfo.InvariantCulture) + "'";
        }

        // Bảng thống kê số liệu của 1 đơn vị: cột "Mã dòng|Mục|Nội dung" (mã "H:" = dòng hướng giáp)
        public static List<string[]> BangThongKe(TinhHc th, DonViHc u) {
            List<string[]> r = new List<string[]>();
            r.Add(new string[] { "", "Tên đơn vị", BanDoXa.HoaDau(u.TenDayDu) });
            r.Add(new string[] { "", "Loại hình", u.Loai });
            r.Add(new string[] { "", "Thuộc tỉnh/thành", "Tỉnh " + th.Ten });
            r.Add(new string[] { "", "Diện tích tự nhiên", !u.DienTichKm2.HasValue ? "—" : (SoThuc(u.DienTichKm2.Value, 2) + " km²") });
            r.Add(new string[] { "", "Dân số (2025)", !u.DanSo.HasValue ? "Đang cập nhật" : (SoNguyen(u.DanSo.Value) + " người") });
            r.Add(new string[] { "", "Mật độ dân số", !u.MatDo.HasValue ? "—" : (SoNguyen(u.MatDo.Value) + " người/km²") });
            r.Add(new string[] { "", "Toạ độ tâm (WGS-84)", !u.ViDo.HasValue ? "—"
                : (SoThuc(u.ViDo.Value, 4) + "° vĩ Bắc; " + SoThuc(u.KinhDo.Value, 4) + "° kinh Đông") });
            double vx, vy;
            r.Add(new string[] { "", "Toạ độ tâm (VN-2000, KTT " + KttChu(th.Lon0) + ", múi 3°)",
                ToaDoVn(th, u, out vx, out vy) ? ("X = " + SoThuc(vx, 1) + " m;   Y = " + SoThuc(vy, 1) + " m") : "—" });
            // The "H:" + direction code marks the neighbour rows, which always come in the order
            // Đông, Tây, Nam, Bắc taken from HuongChinh.
            foreach (string huong in HuongChinh)
                r.Add(new string[] { "H:" + huong, "Giáp phía " + huong, ChuoiGiap(u, huong) });
            r.Add(new string[] { "", "Số đơn vị giáp ranh", u.LanCan.Count.ToString(CultureInfo.InvariantCulture) + " đơn vị" });
            r.Add(new string[] { "", "Diện tích theo vòng ranh giới", !u.DienTichRanhKm2.HasValue ? "chưa có ranh giới"
                : (SoThuc(u.DienTichRanhKm2.Value, 2) + " km²" + (u.RanhNghiNgo ? "   ⚠ lệch nhiều so với số công bố — ranh có thể chưa cập nhật" : "")) });
            // Units that were not reorganised show a fixed note here instead of their source
            // units.
            r.Add(new string[] { "", "Thành lập trên cơ sở", u.KhongSapXep ? "Không thực hiện sắp xếp — giữ nguyên hiện trạng" : string.Join("; ", u.SapNhapTu.ToArray()) });
            r.Add(new string[] { "", "Căn cứ pháp lý", u.NghiQuyet + (u.KhoanNQ > 0 ? " (khoản " + u.KhoanNQ.ToString() + " Điều 1)" : "") });
            r.Add(new string[] { "", "Ngày đi vào hoạt động", th.HieuLuc });
            r.Add(new string[] { "", "Trụ sở UBND", u.TruSo });
            r.Add(new string[] { "", "Mã đơn vị hành chính", u.MaDinhDanh });
            r.Add(new string[] { "", "Mã bưu chính", u.MaBuuChinh });
            r.Add(new string[] { "", "Vùng kinh tế", u.VungKinhTe });
            r.Add(new string[] { "", "Cổng thông tin điện tử", u.Website });
            return r;
        }

        // Cơ sở sắp xếp: "... thành xã mới có tên gọi là" → bỏ đuôi; hạ chữ đầu
        private static string CoSoSapXep(DonViHc u) {
            string s = (u.NoiDungNQ ?? "").Trim();
            if (s.Length == 0) return "";
            // The tail "thành xã/phường mới có tên gọi là …" is cut so the sentence in ThuyetMinh
            // can supply its own new-name clause. The cut applies only when the phrase is found
            // after position 0.
            int cut = s.IndexOf(" thành xã mới có tên gọi là", StringComparison.Ordinal);
            if (cut < 0) cut = s.IndexOf(" thành phường mới có tên gọi là", StringComparison.Ordinal);
            if (cut > 0) s = s.Substring(0, cut);
            s = s.TrimEnd('.', ' ');
            // The first letter is lowered because the text is placed after "trên cơ sở" in the
            // middle of a sentence.
            if (s.Length > 0) s = char.ToLower(s[0], Vi) + s.Substring(1);
            return s;
        }

        // Thuyết minh Vị trí địa lý của 1 đơn vị (theo trình tự 4 hướng).
        // Tổng quan về dân cư và định hướng phát triển.
        public static string ThuyetMinh(TinhHc th, DonViHc u) {
            string ten = BanDoXa.HoaDau(u.TenDayDu);
            // When the province has no effective date, this fixed date is used in the narrative.
            string hieuLuc = string.IsNullOrEmpty(th.HieuLuc) ? "01/7/2025" : th.HieuLuc;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendLine("a. Vị trí địa lý:");
            sb.AppendLine();

            // ---- Đoạn 1: cơ sở thành lập ----
            if (u.KhongSapXep) {
                sb.AppendLine("\t" + ten + " là đơn vị hành chính KHÔNG thực hiện sắp xếp theo " + u.NghiQuyet
                    + ", giữ nguyên hiện trạng diện tích tự nhiên và quy mô dân số.");
            } else if ((u.NoiDungNQ ?? "").StartsWith("Đổi tên", StringComparison.Ordinal)) {
                sb.AppendLine("\t" + ten + " được hình thành theo " + u.NghiQuyet
                    + (u.KhoanNQ > 0 ? " (khoản " + u.KhoanNQ.ToString() + " Điều 1)" : "") + ": " + u.NoiDungNQ);
            } else {
                string coSo = CoSoSapXep(u);
                sb.AppendLine("\t" + ten + " được thành lập tại " + u.NghiQuyet
                    + (u.KhoanNQ > 0 ? " (khoản " + u.KhoanNQ.ToString() + " Điều 1)" : "")
                    + (coSo.Length > 0 ? ", trên cơ sở " + coSo : "")
                    + ", thành lập mới có tên gọi là " + u.TenDayDu + ".");
            }
            sb.AppendLine();

            // ---- Đoạn 2: ngày hoạt động + vị trí ----
            sb.AppendLine("\t" + ten + (u.KhongSapXep
                ? " là đơn vị hành chính cấp xã thuộc tỉnh " + th.Ten + ", vận hành theo bộ máy chính quyền địa phương mới từ ngày " + hieuLuc + "."
                : " chính thức đi vào hoạt động từ ngày " + hieuLuc + ", là đơn vị hành chính cấp xã thuộc tỉnh " + th.Ten + "."));
            sb.AppendLine();

            // ---- Đoạn 3: diện tích + dân số + toạ độ ----
            string dt = !u.DienTichKm2.HasValue ? null : (SoThuc(u.DienTichKm2.Value, 2) + " km²");
            string ds = !u.DanSo.HasValue ? null : (SoNguyen(u.DanSo.Value) + " người");
            // The paragraph is skipped only when both area and population are missing. If just one
            // is missing, it is shown as "(đang cập nhật)".
            if (dt != null || ds != null) {
                sb.Append("\tVới diện tích tự nhiên " + (dt ?? "(đang cập nhật)"));
                sb.Append(" và quy mô dân số " + (ds ?? "(đang cập nhật)"));
                if (u.MatDo.HasValue) sb.Append(", mật độ dân số đạt " + SoNguyen(u.MatDo.Value) + " người/km²");
                sb.AppendLine(".");
                sb.AppendLine();
            }
            if (u.ViDo.HasValue) {
                sb.Append("\tToạ độ tâm khu vực: " + SoThuc(u.ViDo.Value, 4) + "° vĩ Bắc; " + SoThuc(u.KinhDo.Value, 4) + "° kinh Đông");
                double vx, vy;
                if (ToaDoVn(th, u, out vx, out vy)) {
                    sb.Append(" (hệ VN-2000, kinh tuyến trục " + KttChu(th.Lon0) + ", múi 3°: X = " + SoThuc(vx, 1) + " m; Y = " + SoThuc(vy, 1) + " m)");
                }
                sb.AppendLine(".");
                sb.AppendLine();
            }

            // ---- Đoạn 4: ranh giới theo 4 hướng ----
            bool coGiap = false;
            // The boundary section appears if at least one direction has a neighbour. Once it
            // does, every direction gets a line, and empty ones get a placeholder pointing to the
            // direction table.
            foreach (string huong in HuongChinh) if (u.Giap(huong).Count > 0) coGiap = true;
            if (coGiap) {
                sb.AppendLine("\tVề phạm vi ranh giới, " + u.TenDayDu + " có ranh giới tiếp giáp với các đơn vị hành chính sau:");
                sb.AppendLine();
                for (int h = 0; h < HuongChinh.Length; h++) {
                    string chuoi = ChuoiGiap(u, HuongChinh[h]);
                    if (chuoi.Length == 0) chuoi = "(đang cập nhật — sửa trong bảng hướng giáp)";
                    // Each direction line ends with ';' except the last one, which ends with '.'.
                    sb.AppendLine("\t\t- Hướng " + HuongChinh[h] + " giáp " + chuoi + (h == HuongChinh.Length - 1 ? "." : ";"));
                }
            }

            // ---- Tổng quan về dân cư và định hướng phát triển ----
            if (u.TongQuan.Count > 0) {
                sb.AppendLine();
                sb.AppendLine("b. Tổng quan về dân cư và định hướng phát triển:");
                sb.AppendLine();
                foreach (string t in u.TongQuan)
                    if (!string.IsNullOrEmpty(t)) { sb.AppendLine("\t" + t.Trim()); sb.AppendLine(); }
            }
            return sb.ToString();
        }
    }
}
