/*
 * A Windows Forms window for looking up commune-level administrative units: the user picks a
 * province, filters its units with an accent-insensitive search, and sees a statistics grid, an
 * editable description and a map for the selected unit. The constructor builds the controls and
 * then fills the province list. Selecting a province runs NapDonVi, then LocDanhSach, which
 * selects the first unit and so triggers HienDonVi. HienDonVi fills the grid and text and calls
 * TaiBanDo, which loads the map background on a worker thread and hands it back on the UI thread.
 * The map bitmap is rebuilt lazily from the paint handler through a dirty flag. Grid edits to the
 * border directions rewrite the text and can be saved, and the text, map and boundary can be
 * exported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using OAnh = Pvtdl.BanDoXa.Anh;

namespace Pvtdl
{
    /// <summary>Cửa sổ tra cứu vị trí địa lý đơn vị hành chính cấp xã.</summary>
    internal sealed class FrmVitriDiaLy : Form
    {
        // ---- Nền tối mặc định ----
        private static readonly Color BgMain = Color.FromArgb(32, 40, 51);
        /// <summary>
        /// Dark palette shared by every control the form builds; the constants below are read-only
        /// and never change at run time.
        /// </summary>
        private static readonly Color BgPanel = Color.FromArgb(42, 53, 66);
        private static readonly Color BgCell = Color.FromArgb(54, 65, 80);
        private static readonly Color BgHeader = Color.FromArgb(38, 48, 62);
        private static readonly Color Line = Color.FromArgb(64, 77, 94);
        private static readonly Color Gold = Color.FromArgb(242, 196, 56);
        private static readonly Color Txt = Color.FromArgb(232, 237, 243);
        private static readonly Color TxtMo = Color.FromArgb(183, 192, 204);

        /// <summary>
        /// Layout constants in pixels: left margin, starting width of the left pane, preferred
        /// width of the map pane, and the x position of the second column of inputs.
        /// </summary>
        const int LeTrai = 10, RongTrai = 340, RongBanDo = 470, XCot2 = 96;

        /// <summary>
        /// Provinces in the order the combo box shows them, so a combo index is also an index into
        /// this list.
        /// </summary>
        private readonly List<TinhHc> _tinh;
        /// <summary>
        /// _tinhHt and _dvHt hold the current province and unit; null means nothing is selected,
        /// and most actions return early then.
        /// </summary>
        private TinhHc _tinhHt;
        private DonViHc _dvHt;
        /// <summary>
        /// _dangNap stops NapDonVi from reacting while the province combo is being refilled; _daSua
        /// is set by any accepted grid edit and cleared only after a successful save.
        /// </summary>
        private bool _dangNap, _daSua;

        // ---- Bản đồ ----
        private OAnh.Manh _mt;
        /// <summary>
        /// _mt holds the loaded background, and _mtCua with _mtNguon record which unit and source
        /// it was requested for. _mtNguon starts at -1 so the first request never matches the
        /// cache.
        /// </summary>
        private DonViHc _mtCua;
        /// <summary>
        /// Rendered map at the size of _pbMap. It is replaced and disposed only on the UI thread,
        /// inside DungAnhBanDo and on close.
        /// </summary>
        private Bitmap _anhMap;
        /// <summary>
        /// True from the start of a background request until its result is accepted; while set, the
        /// map shows a loading message instead of a drawing.
        /// </summary>
        private bool _choTai;
        private int _mtNguon = -1;
        /// <summary>
        /// Dirty flag read by DungAnhBanDo; it starts true so the first paint always renders.
        /// </summary>
        private bool _canVeLai = true;

        // ---- Điều khiển ----
        private readonly ComboBox _cboTinh = new ComboBox();
        private readonly TextBox _txtTim = new TextBox();
        private readonly ListBox _lst = new ListBox();
        private readonly Label _lblDem = new Label();
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _txtVan = new TextBox();
        private readonly Button _btnChep = new Button(), _btnLuuVan = new Button(), _btnLuuSua = new Button();
        private readonly Label _lblNguon = new Label();
        private readonly ToolTip _mach = new ToolTip { AutoPopDelay = 20000, ReshowDelay = 200 };
        private readonly KhungAnh _pbMap = new KhungAnh();
        private readonly ComboBox _cboNguon = new ComboBox();
        private readonly Button _btnLuuAnh = new Button(), _btnChepAnh = new Button(), _btnXuatRanh = new Button();

        /// <summary>
        /// Panel used as the map surface. Double buffering avoids flicker when the cached bitmap is
        /// blitted, and ResizeRedraw forces a paint on resize, where the size check in DungAnhBanDo
        /// triggers a rebuild.
        /// </summary>
        internal sealed class KhungAnh : Panel
        {
            public KhungAnh()
            {
                DoubleBuffered = true; ResizeRedraw = true;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        /// <summary>
        /// The list is stored as given, and its order defines the combo indexes. The UI must be
        /// built before NapTinh, because selecting the first province immediately drives the grid,
        /// list and map controls.
        /// </summary>
        public FrmVitriDiaLy(List<TinhHc> ds)
        {
            _tinh = ds;
            Text = "PVTDL – Vị trí địa lý đơn vị hành chính cấp xã  V1.02   —   Trần Minh An · 0900.00.00.00";
            Width = 1520; Height = 830; MinimumSize = new Size(1100, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BgMain; ForeColor = Txt; Font = new Font("Segoe UI", 9f);
            // Setting the icon is wrapped so a failure here cannot stop the form from opening.
            try { Icon = System.Drawing.SystemIcons.Application; } catch { }
            DungGiaoDien();
            NapTinh();
        }

        private void DungGiaoDien()
        {
            // Left pane holds the search controls and stays fixed in width when the form resizes;
            // the right pane takes the rest.
            SplitContainer sp = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                SplitterDistance = RongTrai, SplitterWidth = 6, BackColor = BgMain,
                FixedPanel = FixedPanel.Panel1
            };
            Controls.Add(sp);
            sp.Panel1.BackColor = BgMain; sp.Panel2.BackColor = BgMain;
            sp.Panel1MinSize = 300;
            DungTrai(sp.Panel1);
            DungPhai(sp.Panel2);
            // The splitter distance is set again once the form is shown at its real size; any
            // out-of-range error is ignored.
            Shown += delegate { try { sp.SplitterDistance = RongTrai; } catch { } };
        }

        private void DungTrai(Control p)
        {
            // y is the running top of the next row, and w is the width of the inputs in the second
            // column.
            int y = 12, w = 226;
            p.Controls.Add(Nhan("Tỉnh / thành:", LeTrai, y + 3, 82));
            _cboTinh.SetBounds(XCot2, y, w, 24); _cboTinh.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboTinh.FlatStyle = FlatStyle.Flat; _cboTinh.BackColor = BgCell; _cboTinh.ForeColor = Txt;
            _cboTinh.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Each province change reloads that province's unit list.
            _cboTinh.SelectedIndexChanged += delegate { NapDonVi(); };
            p.Controls.Add(_cboTinh);
            y += 32;
            p.Controls.Add(Nhan("Tìm nhanh:", LeTrai, y + 3, 82));
            _txtTim.SetBounds(XCot2, y, w, 24); _txtTim.BorderStyle = BorderStyle.FixedSingle;
            _txtTim.BackColor = BgCell; _txtTim.ForeColor = Txt;
            _txtTim.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Every keystroke refilters the list immediately.
            _txtTim.TextChanged += delegate { LocDanhSach(); };
            p.Controls.Add(_txtTim);
            y += 34;
            Label tieu = Nhan("Đơn vị hành chính cấp xã:", LeTrai, y, 320);
            tieu.ForeColor = Gold;
            p.Controls.Add(tieu);
            y += 20;
            _lst.SetBounds(LeTrai, y, 316, 400);
            _lst.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lst.BorderStyle = BorderStyle.FixedSingle; _lst.BackColor = BgCell; _lst.ForeColor = Txt;
            // Without this the list box would round its height to whole items and ignore the exact
            // height set on resize.
            _lst.IntegralHeight = false;
            _lst.SelectedIndexChanged += delegate { HienDonVi(); };
            p.Controls.Add(_lst);
            // Top is left at 0 here and placed by the Resize handler below.
            _lblDem.SetBounds(LeTrai, 0, 320, 18);
            _lblDem.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblDem.ForeColor = TxtMo;
            p.Controls.Add(_lblDem);
            // The list fills down to 32 px above the bottom, never less than 80 px, and the count
            // label sits 22 px from the bottom. For example, with a client height of 700 and the
            // list top at 98 (12+32+34+20), the list gets 570 px.
            p.Resize += delegate { _lst.Height = Math.Max(80, p.ClientSize.Height - _lst.Top - 32); _lblDem.Top = p.ClientSize.Height - 22; };
        }

        private void DungPhai(Control p)
        {
            // Four rows: statistics and map, description, a 36 px button bar and a 20 px source
            // line. The two percentage rows share what the fixed rows leave.
            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = BgMain,
                Padding = new Padding(6, 8, 8, 6)
            };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));  // thống kê + bản đồ
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));  // thuyết minh
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f)); // nút
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f)); // nguồn
            p.Controls.Add(table);

            // Trên: thống kê (trái) ↔ bản đồ (phải), vách kéo được
            SplitContainer sp2 = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                SplitterWidth = 6, BackColor = BgMain, FixedPanel = FixedPanel.Panel2
            };
            sp2.Panel1.BackColor = BgMain; sp2.Panel2.BackColor = BgMain;
            table.Controls.Add(sp2, 0, 0);
            // Once shown, the split gives the map pane about RongBanDo pixels, clamped between
            // Panel1MinSize and width minus 240. For example, a width of 1100 gives 630 for the
            // left side. The whole block is in a try, so a pane too narrow for the minimums leaves
            // the split as it is.
            Shown += delegate
            {
                try
                {
                    sp2.Panel2MinSize = 240;
                    int d = sp2.ClientSize.Width - RongBanDo;
                    if (d < sp2.Panel1MinSize) d = sp2.Panel1MinSize;
                    if (d > sp2.ClientSize.Width - sp2.Panel2MinSize) d = sp2.ClientSize.Width - sp2.Panel2MinSize;
                    sp2.SplitterDistance = d;
                }
                catch { }
            };
            GroupBox gbTk = Nhom("Thống kê vị trí – quy mô   (bốn dòng \"Giáp phía …\" sửa trực tiếp được)");
            _grid.Dock = DockStyle.Fill;
            KieuBang(_grid);
            // Only edits that end in the value column of a direction row take effect; GridSuaXong
            // filters the rest.
            _grid.CellEndEdit += GridSuaXong;
            gbTk.Controls.Add(_grid);
            sp2.Panel1.Controls.Add(gbTk);

            // Bản đồ — tải nền nằm ở DungBanDo
            DungBanDo(sp2.Panel2);

            // Thuyết minh
            GroupBox gbVan = Nhom("Thuyết minh vị trí địa lý (soạn sẵn – sửa được trước khi dùng)");
            _txtVan.Dock = DockStyle.Fill;
            _txtVan.Multiline = true; _txtVan.ScrollBars = ScrollBars.Vertical;
            _txtVan.BorderStyle = BorderStyle.None; _txtVan.BackColor = BgCell; _txtVan.ForeColor = Txt;
            _txtVan.Font = new Font("Segoe UI", 9.5f); _txtVan.WordWrap = true;
            gbVan.Controls.Add(_txtVan);
            table.Controls.Add(gbVan, 0, 1);

            // Nút
            Panel pn = new Panel { Dock = DockStyle.Fill, BackColor = BgMain };
            table.Controls.Add(pn, 0, 2);
            Nut(_btnChep, "Sao chép thuyết minh", Color.FromArgb(87, 105, 255));
            Nut(_btnLuuVan, "Lưu thuyết minh ra tệp…", Color.FromArgb(38, 190, 115));
            Nut(_btnLuuSua, "Lưu chỉnh sửa hướng giáp", Color.FromArgb(201, 144, 18));
            pn.Controls.AddRange(new Control[] { _btnChep, _btnLuuVan, _btnLuuSua });
            pn.Resize += delegate
            {
                // Three equal buttons with 8 px gaps. For example, a width of 900 gives (900−16)/3
                // = 294 px each, placed at x = 0, 302 and 604.
                int so = 3, gap = 8, d = (pn.ClientSize.Width - gap * (so - 1)) / so;
                Button[] ds = new Button[] { _btnChep, _btnLuuVan, _btnLuuSua };
                for (int i = 0; i < so; i++) ds[i].SetBounds(i * (d + gap), 3, d, 28);
            };
            _btnChep.Click += delegate
            {
                // Nothing is copied when the description is empty.
                if (_txtVan.TextLength == 0) return;
                // The current map bitmap is passed along, so the clipboard gets HTML with the
                // picture when a map is rendered and plain text when it is not.
                try { ChepVanKemAnh(_txtVan.Text, _anhMap); Bao(_anhMap == null ? "Đã sao chép — dán thẳng vào thuyết minh." : "Đã sao chép thuyết minh + bản đồ — dán thẳng vào Word."); }
                catch (Exception ex) { Bao("Không sao chép được: " + ex.Message); }
            };
            _btnLuuVan.Click += delegate { LuuThuyetMinh(); };
            _btnLuuSua.Click += delegate { LuuSua(); };

            _lblNguon.Dock = DockStyle.Fill; _lblNguon.ForeColor = TxtMo;
            _lblNguon.Font = new Font("Segoe UI", 8f); _lblNguon.AutoEllipsis = true;
            table.Controls.Add(_lblNguon, 0, 3);
        }

        /// <summary>Khu bản đồ: hiện thông báo khi đang tải nền ảnh,
        /// rồi vẽ lại trên nền ảnh khi tải xong.</summary>
        private void DungBanDo(Control p)
        {
            GroupBox gb = Nhom("Bản đồ vị trí");
            p.Controls.Add(gb);
            // Bottom strip 62 px high: the source combo on the first row and three buttons on the
            // second.
            Panel duoi = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = BgPanel };
            gb.Controls.Add(duoi);
            _pbMap.Dock = DockStyle.Fill; _pbMap.BackColor = BgCell;
            // Anh chi duoc tao va giai phong tren luong giao dien.
            _pbMap.Paint += delegate(object so, PaintEventArgs e)
            {
                // The bitmap is rebuilt here only if it is dirty or the panel size changed, then
                // drawn unscaled at the origin because it is made at exactly the panel size.
                DungAnhBanDo();
                if (_anhMap != null) e.Graphics.DrawImageUnscaled(_anhMap, 0, 0);
            };
            gb.Controls.Add(_pbMap);
            // Brought to the front so docking lays it out last, filling the space above the bottom
            // strip.
            _pbMap.BringToFront();
            _cboNguon.DropDownStyle = ComboBoxStyle.DropDownList; _cboNguon.FlatStyle = FlatStyle.Flat;
            _cboNguon.BackColor = BgCell; _cboNguon.ForeColor = Txt;
            _cboNguon.Items.AddRange(BanDoXa.TenNguon);
            // The default source is set before the change handler is attached, so no load starts
            // during construction.
            _cboNguon.SelectedIndex = 3;
            _cboNguon.SelectedIndexChanged += delegate { TaiBanDo(); };
            duoi.Controls.Add(_cboNguon);
            Nut(_btnLuuAnh, "Lưu ảnh…", Color.FromArgb(87, 105, 255));
            Nut(_btnChepAnh, "Chép ảnh", Color.FromArgb(38, 190, 115));
            Nut(_btnXuatRanh, "Xuất ranh giới…", Color.FromArgb(201, 144, 18));
            duoi.Controls.AddRange(new Control[] { _btnLuuAnh, _btnChepAnh, _btnXuatRanh });
            // The combo spans the full width at y = 3, and the buttons split the width into thirds
            // with 6 px gaps at y = 32.
            duoi.Resize += delegate
            {
                int w = duoi.ClientSize.Width;
                _cboNguon.SetBounds(0, 3, w, 24);
                int gap = 6, so = 3, r = (w - gap * (so - 1)) / so;
                Button[] ds = new Button[] { _btnLuuAnh, _btnChepAnh, _btnXuatRanh };
                for (int i = 0; i < so; i++) ds[i].SetBounds(i * (r + gap), 32, r, 26);
            };
            _btnLuuAnh.Click += delegate { LuuAnhBanDo(); };
            _btnChepAnh.Click += delegate
            {
                // Does nothing until a map bitmap exists.
                if (_anhMap == null) return;
                try { Clipboard.SetImage(_anhMap); Bao("Đã chép ảnh bản đồ — dán thẳng vào thuyết minh."); }
                catch (Exception ex) { Bao("Không chép được: " + ex.Message); }
            };
            _btnXuatRanh.Click += delegate { XuatRanh(); };
        }

        /// <summary>
        /// Reuses the cached background when it matches the current unit and source; otherwise it
        /// starts a background load whose result is dropped if the selection has moved on by the
        /// time it returns.
        /// </summary>
        private void TaiBanDo()
        {
            if (_tinhHt == null || _dvHt == null) return;
            // Max guards against SelectedIndex being -1 when nothing is selected.
            int nguon = Math.Max(0, _cboNguon.SelectedIndex);
            // Cache hit: same unit, same source and an image present, so only a redraw is needed.
            if (_mt.Anh != null && _mtCua == _dvHt && _mtNguon == nguon) { VeLaiBanDo(); return; }
            // The request is recorded before the task starts; the completion compares against
            // these fields to detect that it is stale.
            _mtCua = _dvHt; _mtNguon = nguon; _choTai = true;
            VeLaiBanDo();
            // The unit is copied into a local so the worker and the callback see the one this
            // request was made for, not whatever _dvHt later becomes.
            DonViHc dv = _dvHt;
            Task.Factory.StartNew(delegate
            {
                OAnh.Manh m = default(OAnh.Manh);
                // A throwing load leaves m at its default, whose Anh is null, and that result is
                // still delivered below.
                try { m = BanDoXa.TaiNen(dv, nguon); } catch { }
                try
                {
                    // If the form has closed, the image is disposed here because no UI-thread code
                    // will take ownership of it.
                    if (IsDisposed || !IsHandleCreated) { if (m.Anh != null) m.Anh.Dispose(); return; }
                    // Marshals the result to the UI thread. The outer catch covers the handle
                    // being destroyed between the check above and this call.
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        // A newer request or closing the form makes this result stale, so its
                        // image is freed instead of being shown.
                        if (IsDisposed || _mtCua != dv || _mtNguon != nguon)
                        {
                            if (m.Anh != null) { try { m.Anh.Dispose(); } catch { } }
                            return;
                        }
                        // A failed or empty load also replaces the background, so the map is drawn
                        // without one instead of staying on the loading message.
                        Bitmap cu = _mt.Anh;
                        _mt = m;
                        // The old background is disposed unless the new result is the same object.
                        if (cu != null && cu != m.Anh) { try { cu.Dispose(); } catch { } }
                        _choTai = false; VeLaiBanDo();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Only marks the map dirty and invalidates; the actual render happens in the next paint
        /// through DungAnhBanDo.
        /// </summary>
        private void VeLaiBanDo()
        {
            _canVeLai = true;
            _pbMap.Invalidate();
        }

        /// <summary>Dựng lại ảnh bản đồ trên luồng giao diện và giải phóng ảnh cũ.</summary>
        private void DungAnhBanDo()
        {
            // Panels under 40 px in either direction are not rendered, and the previous bitmap
            // stays.
            if (_pbMap.Width < 40 || _pbMap.Height < 40) return;
            // Skips the work when nothing is dirty and the cached bitmap already matches the panel
            // size.
            if (!_canVeLai && _anhMap != null && _anhMap.Width == _pbMap.Width && _anhMap.Height == _pbMap.Height) return;
            Bitmap cu = _anhMap;
            try
            {
                // If rendering throws, _anhMap keeps its old value and _canVeLai stays true, so
                // the next paint retries; the old bitmap is then not disposed because cu still
                // equals _anhMap.
                if (_tinhHt == null || _dvHt == null) _anhMap = null;
                else if (_choTai)
                    _anhMap = AnhBao("Đang tải nền ảnh…");
                else
                    _anhMap = BanDoXa.Ve(_mt, _tinhHt, _dvHt, Math.Max(0, _cboNguon.SelectedIndex),
                                         _pbMap.Width, _pbMap.Height);
                _canVeLai = false;
            }
            catch { }
            // The previous bitmap is freed only after a different one has replaced it.
            if (cu != null && cu != _anhMap) { try { cu.Dispose(); } catch { } }
        }

        // ---------- Ảnh + thuyết minh dán vào Word ----------
        /// <summary>Clipboard HTML: Times New Roman 13pt, ảnh nhúng dạng base64 PNG.</summary>
        private static void ChepVanKemAnh(string van, Bitmap anh)
        {
            // Without a map, only plain text goes to the clipboard.
            if (anh == null) { Clipboard.SetText(van); return; }
            string b64;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The map is embedded in the HTML as a PNG data URI.
                anh.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                b64 = Convert.ToBase64String(ms.ToArray());
            }
            StringBuilder h = new StringBuilder();
            // Each line becomes its own paragraph. HTML special characters are escaped and tabs
            // become em spaces. An empty line becomes a non-breaking space so the blank paragraph
            // is kept when pasted.
            foreach (string dong in van.Replace("\r\n", "\n").Split('\n'))
            {
                string hh = dong.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                                .Replace("\t", "&emsp;");
                h.Append("<p style=\"margin:0;font-family:'Times New Roman';font-size:13pt\">")
                 .Append(hh.Length == 0 ? "&nbsp;" : hh).Append("</p>");
            }
            h.Append("<p><img src=\"data:image/png;base64,").Append(b64)
             .Append("\" alt=\"Ban do vi tri\" /></p>");
            // Both HTML and plain text are placed on the clipboard, so targets without HTML
            // support still get the text. Passing true keeps the data after the application exits.
            DataObject duLieu = new DataObject();
            duLieu.SetData(DataFormats.Html, new System.IO.MemoryStream(Encoding.UTF8.GetBytes(CfHtml(h.ToString()))));
            duLieu.SetText(van);
            Clipboard.SetDataObject(duLieu, true);
        }

        /// <summary>
        /// Builds the CF_HTML clipboard header, whose offsets are byte positions in the UTF-8
        /// payload. Because D10 pads every number to ten digits, the header length does not depend
        /// on the values, so it is measured with zeros: 13+22+20+26+24 = 105. StartFragment is then
        /// 105+32 = 137.
        /// </summary>
        private static string CfHtml(string fragment)
        {
            Encoding utf8 = Encoding.UTF8;
            int tdau = string.Format("Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n", 0, 0, 0, 0).Length;
            int batDau = tdau + utf8.GetByteCount("<html><body><!--StartFragment-->");
            // The fragment is counted in UTF-8 bytes, not characters, because Vietnamese letters
            // take several bytes each.
            int ketThuc = batDau + utf8.GetByteCount(fragment);
            int cuoi = ketThuc + utf8.GetByteCount("<!--EndFragment--></body></html>");
            return string.Format("Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n",
                                 tdau, cuoi, batDau, ketThuc)
                   + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
        }

        /// <summary>
        /// Renders a message centred on a bitmap of the panel's size. It is only reached from
        /// DungAnhBanDo after the 40 px minimum check.
        /// </summary>
        private Bitmap AnhBao(string s)
        {
            Bitmap b = new Bitmap(_pbMap.Width, _pbMap.Height);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.Clear(BgCell);
                using (Font f = new Font("Segoe UI", 9.5f))
                using (SolidBrush br = new SolidBrush(TxtMo))
                {
                    SizeF sz = g.MeasureString(s, f);
                    g.DrawString(s, f, br, (b.Width - sz.Width) / 2, (b.Height - sz.Height) / 2);
                }
            }
            return b;
        }

        /// <summary>
        /// Renders a fresh 1600×1200 map from the current background instead of saving the
        /// on-screen bitmap, so the saved size does not depend on the window.
        /// </summary>
        private void LuuAnhBanDo()
        {
            if (_dvHt == null) return;
            using (SaveFileDialog sv = new SaveFileDialog())
            {
                sv.Filter = "Ảnh PNG (*.png)|*.png";
                sv.FileName = "Ban do vi tri - " + BoKyTuCam(_dvHt.TenDayDu) + ".png";
                if (sv.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    using (Bitmap b = BanDoXa.Ve(_mt, _tinhHt, _dvHt, Math.Max(0, _cboNguon.SelectedIndex), 1600, 1200))
                        b.Save(sv.FileName, System.Drawing.Imaging.ImageFormat.Png);
                    Bao("Đã lưu ảnh bản đồ 1600×1200:\n" + sv.FileName);
                }
                catch (Exception ex) { Bao("Không lưu được: " + ex.Message); }
            }
        }

        private void XuatRanh()
        {
            // A boundary is required; without polygons, the user gets a message instead of an
            // empty file.
            if (_dvHt == null || _tinhHt == null) return;
            if (_dvHt.RanhGioi == null || _dvHt.RanhGioi.Count == 0)
            { Bao("Đơn vị này chưa có ranh giới trong số liệu."); return; }
            using (SaveFileDialog sv = new SaveFileDialog())
            {
                sv.Filter = "Tệp lệnh AutoCAD, toạ độ VN-2000 (*.scr)|*.scr|Tệp KML xem trên bản đồ (*.kml)|*.kml";
                sv.FilterIndex = 1;
                sv.FileName = "Ranh gioi - " + BoKyTuCam(_dvHt.TenDayDu);
                if (sv.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The chosen extension decides the format: .kml gives KML, and anything else
                    // gives the AutoCAD script.
                    bool kml = sv.FileName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase);
                    // UTF-8 without a byte order mark.
                    System.IO.File.WriteAllText(sv.FileName, kml ? DungKml() : DungScr(), new UTF8Encoding(false));
                    Bao(kml
                        ? "Đã lưu tệp KML — mở bằng phần mềm bản đồ để xem:\n" + sv.FileName
                        : "Đã lưu tệp lệnh AutoCAD:\n" + sv.FileName +
                          "\n\nTrong AutoCAD gõ SCRIPT rồi chọn tệp này (hoặc kéo thả vào bản vẽ)." +
                          "\nRanh vẽ ở hệ VN-2000, kinh tuyến trục " + SoanVitri.KttChu(_tinhHt.Lon0) + ", múi 3°.");
                }
                catch (Exception ex) { Bao("Không lưu được: " + ex.Message); }
            }
        }

        /// <summary>
        /// Produces an AutoCAD script: comment lines starting with ';', a command-line LAYER
        /// sequence that makes the layer current with colour 1 (the blank lines accept the prompts
        /// and end the command), then one closed PLINE per polygon in VN-2000 grid metres for the
        /// province's central meridian and scale factor.
        /// </summary>
        private string DungScr()
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            // The province's central meridian is stored in degrees and converted to radians for
            // the projection.
            double lon0Rad = _tinhHt.Lon0 * Math.PI / 180;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("; Ranh gioi " + _dvHt.TenDayDu + " - tinh " + _tinhHt.Ten);
            sb.AppendLine("; He toa do VN-2000, kinh tuyen truc " + _tinhHt.Lon0.ToString("0.##", ic) + " do, mui 3 do, k0 = " + _tinhHt.K0.ToString("0.####", ic));
            sb.AppendLine("; Ranh tham khao tu du lieu ban do mo - khong dung lam ranh gioi phap ly.");
            sb.AppendLine("; Trần Minh An - 0900.00.00.00");
            sb.AppendLine("-LAYER"); sb.AppendLine("M"); sb.AppendLine("BRIROTEC_RANH_XA"); sb.AppendLine("C"); sb.AppendLine("1"); sb.AppendLine(""); sb.AppendLine("");
            foreach (double[] polig in _dvHt.RanhGioi)
            {
                // Arrays with fewer than 8 values (four points) are skipped.
                if (polig.Length < 8) continue;
                sb.AppendLine("PLINE");
                // Values are read in pairs. The KML writer emits them longitude first as
                // polig[i+1], polig[i], so each pair is stored latitude first, and a trailing odd
                // value is ignored.
                for (int i = 0; i + 1 < polig.Length; i += 2)
                {
                    double x, y;
                    VnGeo.GeoToGrid(polig[i + 1], polig[i], lon0Rad, _tinhHt.K0, out x, out y);
                    // Invariant culture keeps '.' as the decimal mark, so the comma only ever
                    // separates x from y.
                    sb.AppendLine(x.ToString("0.###", ic) + "," + y.ToString("0.###", ic));
                }
                // Answering C to the PLINE prompt closes the polyline back to its first vertex.
                sb.AppendLine("C");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes each polygon as a KML outer ring in longitude, latitude, altitude order with six
        /// decimals, plus a labelled point at the unit's coordinates when a latitude is present.
        /// </summary>
        private string DungKml()
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            StringBuilder kml = new StringBuilder();
            kml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            kml.AppendLine("<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>");
            kml.AppendLine("<name>" + Xml(_dvHt.TenDayDu + ", tỉnh " + _tinhHt.Ten) + "</name>");
            kml.AppendLine("<Style id=\"r\"><LineStyle><color>ff2020d6</color><width>2.5</width></LineStyle><PolyStyle><color>3c2020d6</color></PolyStyle></Style>");
            foreach (double[] polig in _dvHt.RanhGioi)
            {
                if (polig.Length < 8) continue;
                kml.AppendLine("<Placemark><styleUrl>#r</styleUrl><Polygon><outerBoundaryIs><LinearRing><coordinates>");
                for (int i = 0; i + 1 < polig.Length; i += 2)
                    kml.Append(polig[i + 1].ToString("0.######", ic) + "," + polig[i].ToString("0.######", ic) + ",0 ");
                kml.AppendLine();
                kml.AppendLine("</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>");
            }
            if (_dvHt.ViDo != null)
                kml.AppendLine("<Placemark><name>" + Xml(_dvHt.TenDayDu) + "</name><Point><coordinates>"
                    + _dvHt.KinhDo.Value.ToString("0.######", ic) + "," + _dvHt.ViDo.Value.ToString("0.######", ic) + ",0</coordinates></Point></Placemark>");
            kml.AppendLine("</Document></kml>");
            return kml.ToString();
        }

        /// <summary>
        /// Escapes the three characters that would break element text; null becomes empty.
        /// </summary>
        private static string Xml(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Characters not allowed in file names become spaces, so unit names can be used as default
        /// file names.
        /// </summary>
        private static string BoKyTuCam(string s)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, ' ');
            return s;
        }

        private void LuuThuyetMinh()
        {
            if (_txtVan.TextLength == 0 || _dvHt == null) return;
            using (SaveFileDialog sv = new SaveFileDialog())
            {
                sv.Filter = "Tệp văn bản (*.txt)|*.txt";
                sv.FileName = "Vi tri dia ly - " + BoKyTuCam(_dvHt.TenDayDu) + ".txt";
                if (sv.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF-8 with a byte order mark.
                    System.IO.File.WriteAllText(sv.FileName, _txtVan.Text, new UTF8Encoding(true));
                    Bao("Đã lưu:\n" + sv.FileName);
                }
                catch (Exception ex) { Bao("Không lưu được: " + ex.Message); }
            }
        }

        // ---------- Giao diện ----------
        private Label Nhan(string s, int x, int y, int w)
        {
            // Labels ending in ':' are drawn in gold as field captions; any other text uses the
            // normal colour.
            return new Label { Text = s, Left = x, Top = y, Width = w, Height = 18,
                ForeColor = s.EndsWith(":") ? Gold : Txt, BackColor = Color.Transparent };
        }

        private GroupBox Nhom(string s)
        {
            return new GroupBox { Text = s, Dock = DockStyle.Fill, BackColor = BgPanel, ForeColor = Gold,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold), Padding = new Padding(6, 6, 6, 6) };
        }

        private void Nut(Button b, string s, Color nen)
        {
            b.Text = s; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.BackColor = nen; b.ForeColor = Color.White; b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }

        private void KieuBang(DataGridView g)
        {
            g.BackgroundColor = BgCell; g.BorderStyle = BorderStyle.None; g.GridColor = Line;
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = BgHeader; g.ColumnHeadersDefaultCellStyle.ForeColor = Gold;
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            g.ColumnHeadersHeight = 26;
            g.DefaultCellStyle.BackColor = BgCell; g.DefaultCellStyle.ForeColor = Txt;
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 86, 106); g.DefaultCellStyle.SelectionForeColor = Color.White;
            g.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            g.RowHeadersVisible = false; g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false; g.SelectionMode = DataGridViewSelectionMode.CellSelect;
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            DataGridViewTextBoxColumn c0 = new DataGridViewTextBoxColumn
            {
                HeaderText = "Chỉ tiêu", Width = 250, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable
            };
            c0.DefaultCellStyle.ForeColor = TxtMo;
            DataGridViewTextBoxColumn c1 = new DataGridViewTextBoxColumn
            {
                HeaderText = "Giá trị", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable
            };
            g.Columns.AddRange(new DataGridViewColumn[] { c0, c1 });
        }

        /// <summary>
        /// List box entry: the unit plus a display string with its area to two decimals, added only
        /// when the area is known.
        /// </summary>
        private sealed class MucDv
        {
            public readonly DonViHc Dv;
            public MucDv(DonViHc d) { Dv = d; }
            public override string ToString()
            {
                return Dv.TenDayDu + (Dv.DienTichKm2 == null ? ""
                    : "   —   " + SoanVitri.SoThuc(Dv.DienTichKm2.Value, 2) + " km²");
            }
        }

        // ---------- Dữ liệu ----------
        private void NapTinh()
        {
            // Clearing the items can change the selected index and fire NapDonVi; the flag makes
            // that call return. The real load happens when index 0 is set after the flag is
            // lowered.
            _dangNap = true; _cboTinh.Items.Clear();
            foreach (TinhHc t in _tinh) _cboTinh.Items.Add("Tỉnh " + t.Ten + "  (" + t.SoDonVi + " đơn vị)");
            _dangNap = false;
            if (_cboTinh.Items.Count > 0) _cboTinh.SelectedIndex = 0;
        }

        private void NapDonVi()
        {
            if (_dangNap) return;
            int i = _cboTinh.SelectedIndex;
            // Out-of-range indexes, including -1, leave no current province.
            _tinhHt = (i >= 0 && i < _tinh.Count) ? _tinh[i] : null;
            // Clearing the search fires TextChanged only if it had text, so LocDanhSach is also
            // called directly below.
            _txtTim.Text = "";
            LocDanhSach();
            // The source note goes in the label, and the full note with remarks goes in its
            // tooltip.
            _lblNguon.Text = _tinhHt == null ? "" : "Nguồn: " + _tinhHt.Nguon;
            _mach.SetToolTip(_lblNguon, _tinhHt == null ? "" : "Nguồn: " + _tinhHt.Nguon + "\r\n\r\n" + _tinhHt.GhiChu);
        }

        private void LocDanhSach()
        {
            if (_tinhHt == null) return;
            // The search term and every name are reduced by BoDau, so matching ignores accents and
            // case. For example, "ben" matches "Phường Bến Nghé", whose key is "phuong ben nghe".
            string tu = BoDau(_txtTim.Text.Trim());
            _lst.BeginUpdate();
            _lst.Items.Clear();
            int dp = 0, dx = 0;
            foreach (DonViHc dv in _tinhHt.DonVi)
            {
                if (tu.Length > 0 && BoDau(dv.TenDayDu).IndexOf(tu, StringComparison.Ordinal) < 0) continue;
                _lst.Items.Add(new MucDv(dv));
                // Units whose type starts with "Phường" count as wards, and every other unit,
                // including one with a null type, counts as a commune.
                if ((dv.Loai ?? "").StartsWith("Phường")) dp++; else dx++;
            }
            _lst.EndUpdate();
            // The total is appended only while a filter is active.
            _lblDem.Text = "Hiện " + _lst.Items.Count + " đơn vị (" + dp + " phường, " + dx + " xã)" + (tu.Length > 0 ? " / tổng " + _tinhHt.SoDonVi : "");
            // Selecting the first entry fires HienDonVi. With no match, the unit, grid, text and
            // map are cleared so no stale unit remains active.
            if (_lst.Items.Count > 0) _lst.SelectedIndex = 0;
            else { _dvHt = null; _grid.Rows.Clear(); _txtVan.Text = ""; VeLaiBanDo(); }
        }

        private void HienDonVi()
        {
            // Entries are always MucDv, so a null here means nothing is selected.
            MucDv m = _lst.SelectedItem as MucDv;
            if (m == null || _tinhHt == null) return;
            _dvHt = m.Dv;
            _grid.Rows.Clear();
            // Each row is {code, label, value}. The code is kept in the row's Tag, and codes
            // starting with "H:" mark the editable border-direction rows, shown in gold.
            foreach (string[] d in SoanVitri.BangThongKe(_tinhHt, _dvHt))
            {
                int i = _grid.Rows.Add(d[1], d[2]);
                DataGridViewRow r = _grid.Rows[i];
                r.Tag = d[0];
                bool sua = d[0].StartsWith("H:", StringComparison.Ordinal);
                r.Cells[1].ReadOnly = !sua;
                if (sua) r.Cells[1].Style.ForeColor = Gold;
            }
            _txtVan.Text = SoanVitri.ThuyetMinh(_tinhHt, _dvHt);
            // Moves the caret to the start and removes any selection.
            _txtVan.Select(0, 0);
            TaiBanDo();
        }

        // ---------- Sửa trực tiếp ----------
        private void GridSuaXong(object sender, DataGridViewCellEventArgs e)
        {
            // Only the value column of a real row, with a unit selected, is handled.
            if (_dvHt == null || e.RowIndex < 0 || e.ColumnIndex != 1) return;
            string ma = _grid.Rows[e.RowIndex].Tag as string;
            if (ma == null || !ma.StartsWith("H:", StringComparison.Ordinal)) return;
            // The text after "H:" is the direction key passed to the unit.
            string huong = ma.Substring(2);
            string noi = Convert.ToString(_grid.Rows[e.RowIndex].Cells[1].Value ?? "");
            // The typed text is parsed into neighbours and stored on the unit. The cell is then
            // rewritten from the stored value, so it shows the normalised form, and the
            // description is regenerated to match.
            _dvHt.DatGiap(huong, SoanVitri.TachGiap(noi));
            _grid.Rows[e.RowIndex].Cells[1].Value = SoanVitri.ChuoiGiap(_dvHt, huong);
            _daSua = true;
            _txtVan.Text = SoanVitri.ThuyetMinh(_tinhHt, _dvHt);
        }

        /// <summary>
        /// Saves the direction edits through KhoVitri, which is handed the whole province. Without
        /// any edit since the last save, the user is told instead.
        /// </summary>
        private void LuuSua()
        {
            if (_tinhHt == null) return;
            if (!_daSua) { Bao("Chưa có chỉnh sửa nào — sửa bốn dòng \"Giáp phía …\" trong bảng rồi lưu."); return; }
            string duong, thongBao;
            // On failure _daSua stays set, so the edits can be saved again later.
            if (KhoVitri.GhiSuaHuong(_tinhHt, out duong, out thongBao))
            {
                _daSua = false;
                Bao("Đã lưu bản chỉnh sửa hướng giáp ranh:\n" + duong);
            }
            else Bao("Không lưu được: " + thongBao);
        }

        /// <summary>
        /// Frees the background and the rendered bitmap once the form has closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try { if (_mt.Anh != null) _mt.Anh.Dispose(); } catch { }
            try { if (_anhMap != null) _anhMap.Dispose(); } catch { }
        }

        private void Bao(string s)
        {
            MessageBox.Show(this, s, "PVTDL – Vị trí địa lý đơn vị hành chính cấp xã",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// FormD decomposition splits accented letters into base letters plus combining marks,
        /// which are dropped, and the rest is lowercased. 'đ' and 'Đ' have no decomposition and are
        /// mapped to 'd' explicitly, so "Đà Nẵng" becomes "da nang".
        /// </summary>
        private static string BoDau(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string noi = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(noi.Length);
            foreach (char c in noi)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(c == 'đ' || c == 'Đ' ? 'd' : char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
