/*
 * Tests the rules the tasks rely on: JSON reading and escaping, VN-2000 grid conversion both ways,
 * the central-meridian text, and ToaDoVn with and without a centre point. The assembly attribute
 * here turns off parallel test runs for the whole test assembly, which the tests sharing BienNen
 * and the clipboard rely on.
 */
using System;
using Pvtdl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pvtdl.Tests
{
    // Các quy tắc mà các công việc dựa vào: đọc/ghi JSON, VN-2000, KTT.
    public class QuyTacTests
    {
        [Fact]
        public void JsonDoc_ThoatLongNhauVaCat()
        {
            JVal v = Json.Doc("{\"a\": \"x\\u00e2\\n\\\"y\\\"\", \"b\": [1, {\"c\": [true, null, -2.5e1]}]}");
            Assert.Equal("xâ\n\"y\"", v["a"].Chu);
            JVal c = v["b"].Mang[1]["c"];
            Assert.True(c.Mang[0].Dung);
            Assert.Null(c.Mang[1].Raw);
            // -2.5e1 must read as -25.
            Assert.Equal(-25.0, c.Mang[2].So);
            // Cắt giữa chừng: giữ phần đã đọc, không ném lỗi.
            JVal cut = Json.Doc("{\"tinh\": [{\"ten\": \"Mẫu\", \"donVi\": [1, 2");
            Assert.Equal("Mẫu", cut["tinh"].Mang[0]["ten"].Chu);
            Assert.Equal(2, cut["tinh"].Mang[0]["donVi"].Mang.Count);
            // \u không đủ bốn chữ số hex: bỏ qua, đọc tiếp phần sau.
            Assert.Equal("xZZ12y", Json.Doc("{\"a\": \"x\\uZZ12y\"}")["a"].Chu);
        }

        [Fact]
        public void JsonThoat_DocLaiNguyenVan()
        {
            string s = "Tên \"A\"\\B\r\n\tC\u0001";
            // Quotes, backslash, CR, LF, tab and a control character must round-trip exactly
            // through Thoat and Doc.
            Assert.Equal(s, Json.Doc(Json.Thoat(s)).Chu);
            Assert.Equal("\"\"", Json.Thoat(null));
        }

        [Fact]
        public void VnGeo_XuoiNguocTraVeDiem()
        {
            // Central meridian 105.5° in radians and scale 0.9999, which is what both conversions
            // expect.
            double lon0 = 105.5 * Math.PI / 180, e, n, lon, lat;
            VnGeo.GeoToGrid(105.97, 20.25, lon0, 0.9999, out e, out n);
            Assert.InRange(e, 548000, 550000);
            Assert.InRange(n, 2239000, 2241000);
            VnGeo.GridToGeo(e, n, lon0, 0.9999, out lon, out lat);
            // The inverse must return the starting point to 7 decimal places.
            Assert.Equal(105.97, lon, 7);
            Assert.Equal(20.25, lat, 7);
        }

        [Fact]
        public void ToaDoVn_TamTrenKinhTuyenTruc_XLaHuongDong()
        {
            var th = new TinhHc { KinhTuyenTruc = 105.5 };
            double x, y;
            Assert.True(SoanVitri.ToaDoVn(th, new DonViHc { ViDo = 20.25, KinhDo = 105.5 }, out x, out y));
            // A point on the central meridian must get an easting close to 500 000 m.
            Assert.InRange(x, 499500, 500500);   // lệch datum vài trăm mét
            Assert.InRange(y, 2239000, 2241000);
            // A unit with no coordinates returns false.
            Assert.False(SoanVitri.ToaDoVn(th, new DonViHc(), out x, out y));
        }

        [Fact]
        public void KttChu_CoVaKhongCoPhut()
        {
            // A fractional degree prints as minutes (0.25° → 15'); a whole degree prints with no
            // minutes.
            Assert.Equal("108°15'", SoanVitri.KttChu(108.25));
            Assert.Equal("105°", SoanVitri.KttChu(105.0));
        }
    }
}
