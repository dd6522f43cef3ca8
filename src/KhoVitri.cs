/*
 * Loads province and commune-level administrative data from JSON, and writes edited neighbour
 * lists back out. Nap reads the JSON files in the vitridialy folder beside the executable, or else
 * the JSON resources embedded in the assembly. It hands each text to ThemTu, which parses it with
 * Json.Doc and builds TinhHc objects whose units come from DocDonVi. Provinces come back sorted by
 * name, and their units by kind and then name. GhiSuaHuong serialises one province's four
 * direction lists into a separate file in that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Pvtdl
{
    // ------------------------- Dữ liệu ----------------------------------
    internal sealed class DonViHc
    {
        public string Slug = "", Loai = "", Ten = "";
        public string MaDinhDanh = "", MaBuuChinh = "", TruSo = "", VungKinhTe = "", Website = "", NghiQuyet = "", NoiDungNQ = "";
        /// <summary>
        /// These stay null when the JSON key is missing or not a number, so callers can tell an
        /// absent value from zero.
        /// </summary>
        public double? DienTichKm2, DanSo, MatDo, ViDo, KinhDo, DienTichRanhKm2;
        public int KhoanNQ;
        public bool KhongSapXep, RanhNghiNgo;
        public List<string> SapNhapTu = new List<string>(), TongQuan = new List<string>(), LanCan = new List<string>();
        public Dictionary<string, List<string>> GiapRanh = new Dictionary<string, List<string>>();
        /// <summary>
        /// Null when the unit has no ranhGioi array. Otherwise it holds one flat array of numbers
        /// per ring, as stored in the JSON.
        /// </summary>
        public List<double[]> RanhGioi;
        /// <summary>
        /// Lowercases the kind and puts it before the name: Loai "Xã" and Ten "A" give "xã A", and
        /// an empty Loai leaves just the name.
        /// </summary>
        public string TenDayDu { get { return ((Loai ?? "").ToLowerInvariant() + " " + Ten).Trim(); } }

        /// <summary>
        /// When the direction is absent, a new empty list is returned but not stored, so adding to
        /// it changes nothing. DatGiap replaces a list.
        /// </summary>
        public List<string> Giap(string huong) { List<string> t; return GiapRanh.TryGetValue(huong, out t) && t != null ? t : new List<string>(); }
        public void DatGiap(string huong, List<string> ds) { GiapRanh[huong] = ds; }
    }

    internal sealed class TinhHc
    {
        public string Ten = "", Slug = "", HieuLuc = "", Nguon = "", GhiChu = "";
        public double KinhTuyenTruc = 105.0, HeSoK0 = 0.9999;
        public List<DonViHc> DonVi = new List<DonViHc>();
        /// <summary>
        /// Path of the file this province was read from, or null when it came from an embedded
        /// resource.
        /// </summary>
        public string TepNguon;
        public int SoDonVi { get { return DonVi.Count; } }
        /// <summary>
        /// Zero or negative values fall back to the defaults, so a heSoK0 of 0 in the JSON gives K0
        /// = 0.9999.
        /// </summary>
        public double Lon0 { get { return KinhTuyenTruc > 1e-9 ? KinhTuyenTruc : 105.0; } }
        public double K0 { get { return HeSoK0 > 1e-9 ? HeSoK0 : 0.9999; } }
    }

    internal static class KhoVitri
    {
        public static List<TinhHc> Nap()
        {
            var ds = new List<TinhHc>();
            string thuMuc = Path.Combine(ThuMucChay(), "vitridialy");
            bool coNgoai = false;
            if (Directory.Exists(thuMuc))
            {
                foreach (var p in Directory.GetFiles(thuMuc, "*.json"))
                {
                    // One file that adds a province is enough to skip the embedded data entirely.
                    // A file that throws is ignored and the rest still load.
                    try { int truoc = ds.Count; ThemTu(File.ReadAllText(p, Encoding.UTF8), p, ds); coNgoai |= ds.Count > truoc; }
                    catch { /* bỏ qua tệp hỏng */ }
                }
            }
            // Embedded resources are read without a try/catch, so a failure here reaches the
            // caller of Nap.
            if (!coNgoai)
            {
                var asm = Assembly.GetExecutingAssembly();
                foreach (var n in asm.GetManifestResourceNames())
                    if (n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        using (var st = asm.GetManifestResourceStream(n))
                        using (var rd = new StreamReader(st, Encoding.UTF8))
                            ThemTu(rd.ReadToEnd(), null, ds);
            }
            // Provinces with the same name from different files are both kept. Sorting follows the
            // current culture.
            ds.Sort(delegate (TinhHc a, TinhHc b) { return String.Compare(a.Ten, b.Ten, StringComparison.CurrentCulture); });
            return ds;
        }

        public static string ThuMucChay()
        {
            // Falls back to the current directory "." when the assembly location cannot be turned
            // into a folder.
            try { string l = Assembly.GetExecutingAssembly().Location; return Path.GetDirectoryName(l) ?? "."; }
            catch { return "."; }
        }

        static void ThemTu(string noi, string tep, List<TinhHc> ds)
        {
            JVal goc = Json.Doc(noi);
            if (goc == null) return;
            // Source and note are read once per file and copied into every province the file
            // lists.
            string nguon = goc["nguon"] != null ? goc["nguon"].Chu : "";
            string ghiChu = goc["ghiChu"] != null ? goc["ghiChu"].Chu : "";
            JVal tinh = goc["tinh"];
            // Only a top-level tinh array is read, so a file without one adds nothing.
            if (tinh == null || tinh.Mang == null) return;
            foreach (var t in tinh.Mang)
            {
                var th = new TinhHc { Ten = Chu(t, "ten"), Slug = Chu(t, "slug"), HieuLuc = Chu(t, "hieuLuc"),
                    KinhTuyenTruc = So(t, "kinhTuyenTruc") ?? 105.0, HeSoK0 = So(t, "heSoK0") ?? 0.9999,
                    TepNguon = tep, Nguon = nguon ?? "", GhiChu = ghiChu ?? "" };
                JVal dv = t["donVi"];
                if (dv != null && dv.Mang != null)
                    foreach (var d in dv.Mang)
                        th.DonVi.Add(DocDonVi(d));
                // A province with no units is dropped, so it also does not count as external data
                // in Nap.
                if (th.DonVi.Count == 0) continue;
                th.DonVi.Sort(delegate (DonViHc a, DonViHc b)
                {
                    // Kinds starting with "phường" come first, then "thị trấn", then all others,
                    // and each group is ordered by name.
                    int la = XepLoai(a.Loai), lb = XepLoai(b.Loai);
                    if (la != lb) return la.CompareTo(lb);
                    return String.Compare(a.Ten, b.Ten, StringComparison.CurrentCulture);
                });
                ds.Add(th);
            }
        }

        static string Chu(JVal o, string k) { var v = o[k]; return v != null && v.Chu != null ? v.Chu : ""; }
        static double? So(JVal o, string k) { var v = o[k]; return v != null ? v.So : null; }

        static DonViHc DocDonVi(JVal u)
        {
            // Missing or non-string text keys become "", and missing numbers become null. The two
            // flags are true only for a literal JSON true. A fractional khoanNQ is truncated, so
            // 3.7 becomes 3.
            var d = new DonViHc
            {
                Slug = Chu(u, "slug"), Loai = Chu(u, "loai"), Ten = Chu(u, "ten"),
                MaDinhDanh = Chu(u, "maDinhDanh"), MaBuuChinh = Chu(u, "maBuuChinh"),
                TruSo = Chu(u, "truSo"), VungKinhTe = Chu(u, "vungKinhTe"), Website = Chu(u, "website"),
                NghiQuyet = Chu(u, "nghiQuyet"), NoiDungNQ = Chu(u, "noiDungNQ"),
                DienTichKm2 = So(u, "dienTichKm2"), DanSo = So(u, "danSo"), MatDo = So(u, "matDo"),
                ViDo = So(u, "viDo"), KinhDo = So(u, "kinhDo"), DienTichRanhKm2 = So(u, "dienTichRanhKm2"),
                KhoanNQ = (int)(So(u, "khoanNQ") ?? 0),
                KhongSapXep = u["khongSapXep"] != null && u["khongSapXep"].Dung,
                RanhNghiNgo = u["ranhNghiNgo"] != null && u["ranhNghiNgo"].Dung
            };
            if (u["sapNhapTu"] != null) d.SapNhapTu = u["sapNhapTu"].DsChu();
            if (u["tongQuan"] != null) d.TongQuan = u["tongQuan"].DsChu();
            if (u["lanCan"] != null) d.LanCan = u["lanCan"].DsChu();
            JVal gr = u["giapRanh"];
            // Every unit gets all four direction keys, each list empty when giapRanh or that
            // direction is missing.
            foreach (var h in Huong) d.GiapRanh[h] = gr != null && gr[h] != null ? gr[h].DsChu() : new List<string>();
            JVal rg = u["ranhGioi"];
            if (rg != null && rg.Mang != null)
            {
                d.RanhGioi = new List<double[]>();
                foreach (var v in rg.Mang)
                {
                    // Entries that are not arrays are skipped, and non-numeric coordinates become
                    // 0 instead of dropping the ring.
                    if (v.Mang == null) continue;
                    var ring = new double[v.Mang.Count];
                    for (int i = 0; i < ring.Length; i++) ring[i] = v.Mang[i].So ?? 0;
                    d.RanhGioi.Add(ring);
                }
            }
            return d;
        }

        static int XepLoai(string loai)
        {
            string l = (loai ?? "").ToLowerInvariant();
            if (l.StartsWith("phường")) return 0;
            if (l.StartsWith("thị trấn")) return 1;
            return 2;
        }

        /// <summary>
        /// Fixes both the keys DocDonVi fills and the order in which GhiSuaHuong writes them.
        /// </summary>
        static readonly string[] Huong = { "Đông", "Tây", "Nam", "Bắc" };

        public static bool GhiSuaHuong(TinhHc th, out string tep, out string loi)
        {
            tep = null; loi = null;
            // Any exception is returned through loi with a false result instead of being thrown.
            try
            {
                string thuMuc = Path.Combine(ThuMucChay(), "vitridialy");
                Directory.CreateDirectory(thuMuc);
                // tep first names the source file, so if a later step throws, it may still hold
                // that path rather than the new one.
                string tenGoc = th.TepNguon ?? Path.Combine(thuMuc, (th.Slug.Length > 0 ? th.Slug : "tinh") + "-giapranh.json");
                tep = tenGoc;
                // Tạo tệp mới song song, giữ nguyên bản gốc.
                var sb = new StringBuilder();
                sb.AppendLine("{");
                // The output has a string tinh and a giapRanh object keyed by unit slug, not the
                // tinh array ThemTu reads, so Nap adds no province from this file.
                sb.AppendLine(" \"ghiChu\": \"Bốn hướng giáp ranh do người dùng chỉnh sửa trong PVTDL.\",");
                sb.AppendLine(" \"tinh\": " + Json.Thoat(th.Ten) + ",");
                sb.AppendLine(" \"giapRanh\": {");
                for (int i = 0; i < th.DonVi.Count; i++)
                {
                    var u = th.DonVi[i];
                    sb.Append("  " + Json.Thoat(u.Slug) + ": {");
                    for (int j = 0; j < Huong.Length; j++)
                    {
                        sb.Append(Json.Thoat(Huong[j]) + ": [");
                        var ds = u.Giap(Huong[j]);
                        for (int k = 0; k < ds.Count; k++) { if (k > 0) sb.Append(", "); sb.Append(Json.Thoat(ds[k])); }
                        sb.Append(j == Huong.Length - 1 ? "]" : "], ");
                    }
                    sb.AppendLine(i == th.DonVi.Count - 1 ? "}" : "},");
                }
                sb.AppendLine(" }");
                sb.AppendLine("}");
                // Writes <slug>-giapranh-da-sua.json, or tinh-giapranh-da-sua.json when the slug
                // is empty, replacing any earlier copy. UTF8Encoding(false) writes no byte-order
                // mark.
                string tepMoi = Path.Combine(thuMuc, (th.Slug.Length > 0 ? th.Slug : "tinh") + "-giapranh-da-sua.json");
                File.WriteAllText(tepMoi, sb.ToString(), new UTF8Encoding(false));
                tep = tepMoi;
                return true;
            }
            catch (Exception e) { loi = e.Message; return false; }
        }
    }
}
