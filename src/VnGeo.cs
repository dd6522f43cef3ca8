/*
 * Converts between WGS-84 longitude/latitude in degrees and VN-2000 grid metres. Going forward, a
 * point becomes earth-centred cartesian coordinates, passes through the seven-parameter shift,
 * returns to geodetic coordinates and is then projected with the Transverse Mercator series; the
 * inverse runs these steps backwards. Both datums use the one ellipsoid defined by A and F.
 * Heights are taken as zero, and any height the shift produces is dropped.
 */
using System;

namespace Pvtdl
{
    /// <summary>
    /// Chuyển đổi giữa WGS-84 (độ) và lưới VN-2000 (Transverse Mercator, Bursa-Wolf).
    /// </summary>
    internal static class VnGeo
    {
        /// <summary>
        /// WGS-84 semi-major axis in metres and flattening. E2 and EP2 below are the first and
        /// second eccentricity squared derived from them.
        /// </summary>
        const double A = 6378137.0;
        const double F = 1.0 / 298.257223563;
        static readonly double E2 = 2 * F - F * F;
        static readonly double EP2 = E2 / (1 - E2);
        /// <summary>
        /// False easting added to every easting. There is no false northing, so northings count
        /// from the equator.
        /// </summary>
        const double FE = 500000.0;
        const double D2R = Math.PI / 180, R2D = 180 / Math.PI;
        // Tham số Bursa-Wolf.
        const double DX = -191.90441429, DY = -39.30318279, DZ = -111.45032835;
        /// <summary>
        /// The rotations are used as small angles in a linearised rotation matrix.
        /// </summary>
        static readonly double RX = -4.50312400307057e-08;
        static readonly double RY = 9.57739245944585e-08;
        static readonly double RZ = -2.071957925231446e-08;
        const double DS = 0.000000252906278;      // (1 + DS)
        public const bool XoayNguoc = true;

        /// <summary>WGS-84 độ → lưới VN-2000 (m).</summary>
        public static void GeoToGrid(double lonDeg, double latDeg, double lon0Rad, double k0, out double e, out double n)
        {
            // Bursa-Wolf thuận — dịch và xoay từ WGS-84 sang VN-2000 trong không gian ECEF rồi mới chiếu.
            double X, Y, Z;
            GeoToEcef(lonDeg, latDeg, out X, out Y, out Z);
            WgsToVn(X, Y, Z, out X, out Y, out Z);
            EcefToGeo(X, Y, Z, out lonDeg, out latDeg);
            // lon0Rad must be in radians because TmForward subtracts it from a longitude already
            // converted to radians. A 105 degree meridian is passed as 105 * Math.PI / 180.
            TmForward(lonDeg, latDeg, lon0Rad, k0, out e, out n);
        }

        /// <summary>Lưới VN-2000 (m) → WGS-84 độ (Bursa-Wolf ngược).</summary>
        public static void GridToGeo(double e, double n, double lon0Rad, double k0, out double lonDeg, out double latDeg)
        {
            double lon, lat;
            // Unprojects onto geodetic coordinates first and applies the datum shift after, the
            // reverse order of GeoToGrid.
            TmInverse(e, n, lon0Rad, k0, out lon, out lat);
            double X, Y, Z;
            GeoToEcef(lon, lat, out X, out Y, out Z);
            VnToWgs(X, Y, Z, out X, out Y, out Z);
            EcefToGeo(X, Y, Z, out lonDeg, out latDeg);
        }

        // ---------- Transverse Mercator thuận/ngược ----------
        static void TmForward(double lonDeg, double latDeg, double lon0Rad, double k0, out double e, out double n)
        {
            double lat = latDeg * D2R, lon = lonDeg * D2R;
            double sl = Math.Sin(lat), cl = Math.Cos(lat), t = Math.Tan(lat);
            double v = A / Math.Sqrt(1 - E2 * sl * sl);
            double eta2 = EP2 * cl * cl, tt = t * t;
            // Offset from the central meridian scaled by cos(lat). On the meridian itself dl is 0,
            // so e is exactly 500000 and n is k0 times the meridian arc.
            double dl = (lon - lon0Rad) * cl;
            // Meridian arc length from the equator to lat, as a series in the eccentricity
            // squared.
            double m = A * ((1 - E2 / 4 - 3 * E2 * E2 / 64 - 5 * E2 * E2 * E2 / 256) * lat
                          - (3 * E2 / 8 + 3 * E2 * E2 / 32 + 45 * E2 * E2 * E2 / 1024) * Math.Sin(2 * lat)
                          + (15 * E2 * E2 / 256 + 45 * E2 * E2 * E2 / 1024) * Math.Sin(4 * lat)
                          - (35 * E2 * E2 * E2 / 3072) * Math.Sin(6 * lat));
            e = FE + k0 * v * (dl + (1 - tt + eta2) * Math.Pow(dl, 3) / 6
                              + (5 - 18 * tt + tt * tt + 72 * eta2 - 58 * EP2) * Math.Pow(dl, 5) / 120);
            n = k0 * (m + v * t * (dl * dl / 2 + (5 - tt + 9 * eta2 + 4 * eta2 * eta2) * Math.Pow(dl, 4) / 24
                                  + (61 - 58 * tt + tt * tt + 600 * eta2 - 330 * EP2) * Math.Pow(dl, 6) / 720));
        }

        static void TmInverse(double e, double n, double lon0Rad, double k0, out double lonDeg, out double latDeg)
        {
            // Rectifying latitude of the footpoint: n is divided by k0 and by the arc length per
            // radian, with northings counted from the equator.
            double mu = (n / k0) / (A * (1 - E2 / 4 - 3 * E2 * E2 / 64 - 5 * E2 * E2 * E2 / 256));
            double en = (1 - Math.Sqrt(1 - E2)) / (1 + Math.Sqrt(1 - E2));
            double latF = mu + (3 * en / 2 - 27 * Math.Pow(en, 3) / 32) * Math.Sin(2 * mu)
                               + (21 * en * en / 16 - 55 * Math.Pow(en, 4) / 32) * Math.Sin(4 * mu)
                               + (151 * Math.Pow(en, 3) / 96) * Math.Sin(6 * mu)
                               + (1097 * Math.Pow(en, 4) / 512) * Math.Sin(8 * mu);
            double sf = Math.Sin(latF), cf = Math.Cos(latF), tf = Math.Tan(latF);
            double eta2 = EP2 * cf * cf, tf2 = tf * tf;
            double v = A / Math.Sqrt(1 - E2 * sf * sf);
            double r = A * (1 - E2) / Math.Pow(1 - E2 * sf * sf, 1.5);
            // de is 0 when e equals 500000, which leaves lat equal to the footpoint latitude and
            // lon equal to lon0Rad.
            double de = (e - FE) / (v * k0);
            double lat = latF - (v * tf / r) * (de * de / 2
                - (5 + 3 * tf2 + 10 * eta2 - 4 * eta2 * eta2 - 9 * EP2) * Math.Pow(de, 4) / 24
                + (61 + 90 * tf2 + 298 * eta2 + 45 * tf2 * tf2 - 252 * EP2 - 3 * eta2 * eta2) * Math.Pow(de, 6) / 720);
            double lon = lon0Rad + (de - (1 + 2 * tf2 + eta2) * Math.Pow(de, 3) / 6
                + (5 - 2 * eta2 + 28 * tf2 - 3 * eta2 * eta2 + 8 * EP2 + 24 * tf2 * tf2) * Math.Pow(de, 5) / 120) / cf;
            latDeg = lat * R2D;
            lonDeg = lon * R2D;
        }

        // ---------- Chuyển độ ↔ ECEF ----------
        static void GeoToEcef(double lonDeg, double latDeg, out double x, out double y, out double z)
        {
            double lat = latDeg * D2R, lon = lonDeg * D2R;
            double v = A / Math.Sqrt(1 - E2 * Math.Sin(lat) * Math.Sin(lat));
            x = v * Math.Cos(lat) * Math.Cos(lon);
            y = v * Math.Cos(lat) * Math.Sin(lon);
            z = v * (1 - E2) * Math.Sin(lat);
        }
        static void EcefToGeo(double x, double y, double z, out double lonDeg, out double latDeg)
        {
            double lon = Math.Atan2(y, x);
            double p = Math.Sqrt(x * x + y * y);
            // Starts from the zero-height latitude and refines it a fixed eight times. No height
            // is returned.
            double lat = Math.Atan2(z, p * (1 - E2));
            for (int i = 0; i < 8; i++)
            {
                double v = A / Math.Sqrt(1 - E2 * Math.Sin(lat) * Math.Sin(lat));
                lat = Math.Atan2(z + E2 * v * Math.Sin(lat), p);
            }
            lonDeg = lon * R2D; latDeg = lat * R2D;
        }

        // ECEF VN-2000 → ECEF WGS-84.
        static void VnToWgs(double x, double y, double z, out double xo, out double yo, out double zo)
        {
            double mm = 1 + DS;
            double rx = -RX, ry = -RY, rz = -RZ;
            // Negated rotations go through a small-angle matrix, and the result is then scaled by
            // 1 + DS and translated.
            xo = DX + mm * (      x - rz * y + ry * z);
            yo = DY + mm * (rz * x +       y - rx * z);
            zo = DZ + mm * (-ry * x + rx * y +       z);
        }

        static void WgsToVn(double x, double y, double z, out double xo, out double yo, out double zo)
        {
            double mm = 1 + DS;
            // Undoes VnToWgs by removing the translation, dividing out the scale and applying the
            // transposed rotation. For such small angles the transpose is the inverse to first
            // order.
            double xa = (x - DX) / mm, ya = (y - DY) / mm, za = (z - DZ) / mm;
            double rx = -RX, ry = -RY, rz = -RZ;
            xo = xa + rz * ya - ry * za;
            yo = -rz * xa + ya + rx * za;
            zo = ry * xa - rx * ya + za;
        }
    }
}
