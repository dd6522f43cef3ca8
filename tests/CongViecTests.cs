/*
 * Drives the tasks through SoanVitri and KhoVitri on the sample province "mau". It covers load
 * order and neighbour counts, the statistics table, and the explanatory text for a merged, a
 * renamed and an unchanged unit. It also covers splitting and rejoining neighbour lists, and
 * saving edited directions to JSON. Mau and DonVi are shared helpers that the other test classes
 * use as well. The last test expects a fresh Mau() to show the original neighbours after an edit
 * has been saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pvtdl;
using Xunit;

namespace Pvtdl.Tests
{
    // Các công việc qua đúng mã mà cửa sổ gọi, trên số liệu mẫu nhúng sẵn.
    public class CongViecTests
    {
        /// <summary>
        /// Single throws unless exactly one province has slug "mau", so a missing or repeated
        /// sample fails right here.
        /// </summary>
        internal static TinhHc Mau() { return KhoVitri.Nap().Single(t => t.Slug == "mau"); }
        internal static DonViHc DonVi(TinhHc th, string slug) { return th.DonVi.Single(d => d.Slug == slug); }

        [Fact]
        public void Nap_TimThayTinhMau_PhuongTruocXaSau()
        {
            TinhHc th = Mau();
            Assert.Equal("Mẫu", th.Ten);
            // Units must come in this order, the phường first and then the xã.
            Assert.Equal(new[] { "phuong-an-binh", "xa-hoa-lac", "xa-yen-son" }, th.DonVi.Select(d => d.Slug));
            Assert.Equal(4, DonVi(th, "xa-hoa-lac").GiapRanh.Count);
        }

        [Fact]
        public void BangThongKe_DongCuaDonVi_TamHaiHe()
        {
            TinhHc th = Mau();
            // Each row is keyed by column 1 (label) with column 2 (value); ToDictionary throws if
            // a label repeats.
            Dictionary<string, string> b = SoanVitri.BangThongKe(th, DonVi(th, "phuong-an-binh")).ToDictionary(r => r[1], r => r[2]);
            Assert.Equal("Phường An Bình", b["Tên đơn vị"]);
            Assert.Equal("Tỉnh Mẫu", b["Thuộc tỉnh/thành"]);
            Assert.Contains("20,2500° vĩ Bắc; 105,9700° kinh Đông", b["Toạ độ tâm (WGS-84)"]);
            // VN-2000 values are checked only by their leading digits, written with dot thousand
            // separators.
            Assert.StartsWith("X = 548.", b["Toạ độ tâm (VN-2000, KTT 105°30', múi 3°)"]);
            Assert.Contains("Y = 2.239.", b["Toạ độ tâm (VN-2000, KTT 105°30', múi 3°)"]);
            Assert.Equal("xã Hòa Lạc và xã Gia Viễn", b["Giáp phía Nam"]);
            Assert.Equal("phường Đông Thành; phường Tân Thành; xã Ninh Phúc", b["Thành lập trên cơ sở"]);
            TinhHc th2 = Mau();
            // xa-hoa-lac has no population or boundary, so placeholder texts must appear instead
            // of numbers.
            Dictionary<string, string> c = SoanVitri.BangThongKe(th2, DonVi(th2, "xa-hoa-lac")).ToDictionary(r => r[1], r => r[2]);
            Assert.Equal("Đang cập nhật", c["Dân số (2025)"]);
            Assert.Equal("chưa có ranh giới", c["Diện tích theo vòng ranh giới"]);
        }

        [Fact]
        public void ThuyetMinh_SapNhap_DoiTen_KhongSapXep()
        {
            TinhHc th = Mau();
            string a = SoanVitri.ThuyetMinh(th, DonVi(th, "phuong-an-binh"));
            Assert.StartsWith("a. Vị trí địa lý:", a);
            Assert.Contains("Phường An Bình được thành lập tại Nghị quyết mẫu số 01/NQ-MAU (khoản 2 Điều 1), trên cơ sở sắp xếp toàn bộ", a);
            Assert.Contains("xã Ninh Phúc, thành lập mới có tên gọi là phường An Bình.", a);
            Assert.Contains("chính thức đi vào hoạt động từ ngày 01/7/2025", a);
            // 45 678 / 12,34 ≈ 3 701,6, which rounds to 3.702 in Vietnamese number format.
            Assert.Contains("Với diện tích tự nhiên 12,34 km² và quy mô dân số 45.678 người, mật độ dân số đạt 3.702 người/km².", a);
            Assert.Contains("X = 548.", a);
            Assert.Contains("- Hướng Nam giáp xã Hòa Lạc và xã Gia Viễn;", a);
            Assert.Contains("- Hướng Bắc giáp xã Quỳnh Lưu.", a);
            Assert.Contains("b. Tổng quan về dân cư", a);

            string b = SoanVitri.ThuyetMinh(th, DonVi(th, "xa-hoa-lac"));
            Assert.Contains("Xã Hòa Lạc được hình thành theo Nghị quyết mẫu số 01/NQ-MAU (khoản 3 Điều 1): Đổi tên", b);
            Assert.Contains("quy mô dân số (đang cập nhật)", b);
            Assert.Contains("- Hướng Đông giáp (đang cập nhật", b);
            // With no population for this unit, the "b." population section is left out entirely.
            Assert.DoesNotContain("b. Tổng quan", b);

            string c = SoanVitri.ThuyetMinh(th, DonVi(th, "xa-yen-son"));
            Assert.Contains("Xã Yên Sơn là đơn vị hành chính KHÔNG thực hiện sắp xếp", c);
            Assert.Contains("vận hành theo bộ máy chính quyền địa phương mới từ ngày 01/7/2025", c);
        }

        [Fact]
        public void SuaHuongGiap_TachGhiLaiVaSoanLai()
        {
            TinhHc th = Mau();
            DonViHc u = DonVi(th, "xa-yen-son");
            // Commas, semicolons and " và " all split; pieces are trimmed, and empty ones from
            // ";," or trailing separators are dropped.
            List<string> ds = SoanVitri.TachGiap(" xã A, xã B và xã C; xã Vàng Danh ;, ");
            Assert.Equal(new[] { "xã A", "xã B", "xã C", "xã Vàng Danh" }, ds);
            u.DatGiap("Tây", ds);
            // ChuoiGiap rejoins with ", " and puts " và " before the last name.
            Assert.Equal("xã A, xã B, xã C và xã Vàng Danh", SoanVitri.ChuoiGiap(u, "Tây"));
            Assert.Contains("- Hướng Tây giáp xã A, xã B, xã C và xã Vàng Danh;", SoanVitri.ThuyetMinh(th, u));
            // Whitespace-only input gives an empty list, which clears the direction to "".
            u.DatGiap("Tây", SoanVitri.TachGiap("  "));
            Assert.Equal("", SoanVitri.ChuoiGiap(u, "Tây"));
        }

        [Fact]
        public void GhiSuaHuong_DocLaiDuoc_GocGiuNguyen_VanNapDuoc()
        {
            string thuMuc = Path.Combine(KhoVitri.ThuMucChay(), "vitridialy");
            // The output folder is deleted before and after, so the path and file content checked
            // below come from this run only.
            if (Directory.Exists(thuMuc)) Directory.Delete(thuMuc, true);
            try
            {
                TinhHc th = Mau();
                DonVi(th, "phuong-an-binh").DatGiap("Đông", new List<string> { "xã \"Mới\"", "xã Khác" });
                string tep, loi;
                Assert.True(KhoVitri.GhiSuaHuong(th, out tep, out loi), loi);
                // The file name is the province slug plus "-giapranh-da-sua.json".
                Assert.Equal(Path.Combine(thuMuc, "mau-giapranh-da-sua.json"), tep);
                JVal doc = Json.Doc(File.ReadAllText(tep));
                Assert.Equal("Mẫu", doc["tinh"].Chu);
                // Embedded quotes survive escaping; the unedited direction Tây is written too, so
                // the file holds every direction.
                Assert.Equal(new[] { "xã \"Mới\"", "xã Khác" }, doc["giapRanh"]["phuong-an-binh"]["Đông"].DsChu());
                Assert.Equal(new[] { "xã Yên Sơn" }, doc["giapRanh"]["phuong-an-binh"]["Tây"].DsChu());
                // Lần mở sau: chỉ có tệp sửa trong vitridialy/, số liệu nhúng vẫn được nạp, bản gốc không đổi.
                Assert.Equal(new[] { "xã Khánh Hội" }, DonVi(Mau(), "phuong-an-binh").Giap("Đông"));
            }
            finally { Directory.Delete(thuMuc, true); }
        }
    }
}
