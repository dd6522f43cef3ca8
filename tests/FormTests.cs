/*
 * Builds a FrmVitriDiaLy over the sample province and reaches its private fields and methods
 * through reflection. It covers the province combo and list, accent-insensitive search, a unit
 * change whose background load comes back empty, clipboard HTML with an embedded PNG, and SCR and
 * KML boundary export. The constructor sets BienNen to a closed loopback port before the form
 * exists, so its tile thread never reaches an outside server. Dispose puts the old value back. The
 * environment variable and clipboard are shared, so these tests depend on the assembly-wide
 * setting that runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Pvtdl;
using Xunit;

namespace Pvtdl.Tests
{
    // Các công việc chỉ nằm trong phương thức riêng của cửa sổ: dựng cửa sổ trên số liệu đã nạp.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes it; restoring null in Dispose removes the
        /// variable again.
        /// </summary>
        readonly string _nenCu = Environment.GetEnvironmentVariable(BanDoXa.BienNen);
        readonly FrmVitriDiaLy _f;

        public FormTests()
        {
            // Luồng tải nền của cửa sổ chỉ được gọi tới một cổng đóng trên máy này.
            Environment.SetEnvironmentVariable(BanDoXa.BienNen, "http://127.0.0.1:" + BanDoXaTests.CongTrong());
            _f = new FrmVitriDiaLy(new List<TinhHc> { CongViecTests.Mau() });
        }

        public void Dispose() { _f.Dispose(); Environment.SetEnvironmentVariable(BanDoXa.BienNen, _nenCu); }

        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null and
        /// the call throw.
        /// </summary>
        T Truong<T>(string ten) { return (T)typeof(FrmVitriDiaLy).GetField(ten, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f); }
        object Goi(string ten, params object[] a)
        {
            // Static is included so static helpers can be called as well; Invoke ignores the _f
            // target for them.
            return typeof(FrmVitriDiaLy).GetMethod(ten, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(_f, a);
        }

        [Fact]
        public void ChonTinh_DanhSachVaDongDem()
        {
            Assert.Equal("Tỉnh Mẫu  (3 đơn vị)", Truong<ComboBox>("_cboTinh").Text);
            // Each list item carries a "   —" suffix; only the part before it is compared.
            Assert.Equal(new[] { "phường An Bình", "xã Hòa Lạc", "xã Yên Sơn" },
                Truong<ListBox>("_lst").Items.Cast<object>().Select(o => o.ToString().Split(new[] { "   —" }, StringSplitOptions.None)[0]));
            Assert.Equal("Hiện 3 đơn vị (1 phường, 2 xã)", Truong<Label>("_lblDem").Text);
            Assert.Equal("Nguồn: Số liệu mẫu để chạy thử PVTDL", Truong<Label>("_lblNguon").Text);
            // The third line of the text box must start with the selected unit's capitalised full
            // name.
            Assert.StartsWith("Phường An Bình", Truong<TextBox>("_txtVan").Text.Split('\n')[2].Trim());
        }

        [Fact]
        public void TimNhanh_BoDauVaHoa_KhongKhopThiXoaHet()
        {
            // Setting Text runs the search at once; "YEN son" finding "Yên Sơn" shows case and
            // diacritics are ignored.
            Truong<TextBox>("_txtTim").Text = "YEN son";
            Assert.Single(Truong<ListBox>("_lst").Items);
            Assert.Equal("Hiện 1 đơn vị (0 phường, 1 xã) / tổng 3", Truong<Label>("_lblDem").Text);
            Assert.Contains("Xã Yên Sơn", Truong<TextBox>("_txtVan").Text);
            // A search with no match must empty the list, the grid and the text box together.
            Truong<TextBox>("_txtTim").Text = "khong co";
            Assert.Empty(Truong<ListBox>("_lst").Items);
            Assert.Equal(0, Truong<DataGridView>("_grid").Rows.Count);
            Assert.Equal("", Truong<TextBox>("_txtVan").Text);
        }

        [Fact]
        public void DoiDonVi_TaiNenHong_VeKhongNenThayNenCu()
        {
            // Reading Handle creates the window handle, which the load result needs in order to be
            // delivered.
            IntPtr h = _f.Handle;   // kết quả tải chỉ được trả về cửa sổ đã có handle
            Truong<ComboBox>("_cboNguon").SelectedIndex = 0;   // "Không nền": kết quả rỗng như khi tải hỏng
            var cu = new Bitmap(8, 8);
            // An 8×8 bitmap stands in _mt as the previous background, so the test can see whether
            // it is disposed.
            typeof(FrmVitriDiaLy).GetField("_mt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_f, new BanDoXa.Anh.Manh { Anh = cu });
            // Changing the selection starts a background load with source 0, which yields an empty
            // Manh.
            Truong<ListBox>("_lst").SelectedIndex = 2;
            // Pumps messages for at most 2400 × 25 ms = 60 s, stopping once _choTai clears.
            for (int i = 0; i < 2400 && Truong<bool>("_choTai"); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }
            Assert.False(Truong<bool>("_choTai"));
            Assert.Null(Truong<BanDoXa.Anh.Manh>("_mt").Anh);
            // Width on a disposed Bitmap throws ArgumentException, which proves the form disposed
            // the old background when it replaced it.
            Assert.Throws<ArgumentException>(() => cu.Width);
        }

        [Fact]
        public void SaoChepThuyetMinh_HtmlKemAnhPng()
        {
            // Contains <, >, &, quotes, CRLF and a tab, so every escaping path is exercised.
            string van = "a. Vị trí <địa lý> & \"x\"\r\n\tDòng hai";
            using (Bitmap anh = new Bitmap(20, 10))
                Goi("ChepVanKemAnh", van, anh);
            IDataObject d = Clipboard.GetDataObject();
            Assert.Equal(van, d.GetData(DataFormats.UnicodeText));
            object h = d.GetData(DataFormats.Html);
            // The HTML format may come back as a MemoryStream or as a string; both are turned into
            // UTF-8 bytes.
            byte[] b = h is MemoryStream ms ? ms.ToArray() : Encoding.UTF8.GetBytes((string)h);
            // The CF_HTML header has ASCII "Key:" lines, each followed by a 10-digit byte offset,
            // all within the first 200 bytes.
            string dau = Encoding.ASCII.GetString(b, 0, 200);
            Func<string, int> so = k => int.Parse(dau.Substring(dau.IndexOf(k + ":") + k.Length + 1, 10));
            // Offsets count UTF-8 bytes, so EndHTML must equal the total length even though the
            // Vietnamese letters take several bytes each.
            Assert.Equal(b.Length, so("EndHTML"));
            Assert.StartsWith("<html>", Encoding.UTF8.GetString(b, so("StartHTML"), 6));
            string manh = Encoding.UTF8.GetString(b, so("StartFragment"), so("EndFragment") - so("StartFragment"));
            Assert.StartsWith("<p style=", manh);
            // <, > and & are escaped, the double quote is kept, and the tab becomes &emsp;.
            Assert.Contains("a. Vị trí &lt;địa lý&gt; &amp; \"x\"</p>", manh);
            Assert.Contains("&emsp;Dòng hai</p>", manh);
            // The picture is a base64 data URI; the text up to the closing quote must decode to a
            // 20×10 PNG.
            string b64 = manh.Substring(manh.IndexOf("base64,") + 7);
            using (var png = new MemoryStream(Convert.FromBase64String(b64.Substring(0, b64.IndexOf('"')))))
            using (var anh = Image.FromStream(png))
                Assert.Equal(new Size(20, 10), anh.Size);
        }

        [Fact]
        public void XuatRanh_Scr_VN2000_MotPlineMotVong()
        {
            string[] d = ((string)Goi("DungScr")).Replace("\r", "").Split('\n');
            // After four header lines comes an AutoCAD -LAYER sequence: make the layer, set colour
            // 1, and blank lines to close the prompts.
            Assert.Equal(new[] { "-LAYER", "M", "BRIROTEC_RANH_XA", "C", "1", "", "" }, d.Skip(4).Take(7));
            Assert.Single(d, "PLINE");
            // Vertex lines run from PLINE up to the "C" that closes the polyline.
            string[] dinh = d.SkipWhile(l => l != "PLINE").Skip(1).TakeWhile(l => l != "C").ToArray();
            // The selected unit, phường An Bình, has one ring of six vertices.
            Assert.Equal(6, dinh.Length);
            foreach (string l in dinh)
            {
                string[] xy = l.Split(',');
                // Vertices are VN-2000 metres with an invariant-culture decimal point: easting
                // 540–555 km, northing 2230–2250 km.
                Assert.InRange(double.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), 540000, 555000);
                Assert.InRange(double.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture), 2230000, 2250000);
            }
        }

        [Fact]
        public void XuatRanh_Kml_VongKinhViVaTam()
        {
            string k = (string)Goi("DungKml");
            Assert.Contains("<name>phường An Bình, tỉnh Mẫu</name>", k);
            // Exactly one Polygon element, one per boundary ring.
            Assert.Single(k.Split(new[] { "<Polygon>" }, StringSplitOptions.None).Skip(1));
            // KML coordinates are lon,lat,altitude triples separated by spaces, starting on a new
            // line.
            Assert.Contains("<coordinates>\n105.955,20.27,0 105.988,20.268,0 ", k.Replace("\r", ""));
            Assert.Contains("<Point><coordinates>105.97,20.25,0</coordinates></Point>", k);
            // Parse throws if the KML is not well-formed XML.
            System.Xml.Linq.XDocument.Parse(k);
        }
    }
}
