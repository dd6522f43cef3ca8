/*
 * Parses JSON text into a tree of JVal nodes, and escapes strings for writing JSON back out. Doc
 * reads one value from the start of the text by recursive descent, and every reader moves one
 * shared index passed by ref. Text after that value is ignored. The parser does not reject
 * malformed input: it stops at the first unexpected character and keeps what it has read. Objects
 * become ordinal-keyed dictionaries, arrays become lists and all numbers become doubles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Pvtdl
{
    /// <summary>Giá trị JSON tổng quát.</summary>
    internal sealed class JVal
    {
        /// <summary>
        /// As produced by the parser, this holds a Dictionary&lt;string, JVal&gt;, a
        /// List&lt;JVal&gt;, a string, a double, a bool or null. The accessors below cast it and
        /// give null or false when the kind does not match.
        /// </summary>
        public object Raw;
        public JVal this[string k]
        {
            get
            {
                // Gives null both when this node is not an object and when the key is absent, so
                // chained lookups need a null check at each step.
                var d = Raw as Dictionary<string, JVal>;
                JVal v;
                return d != null && d.TryGetValue(k, out v) ? v : null;
            }
        }
        public List<JVal> Mang { get { return Raw as List<JVal>; } }
        public string Chu { get { return Raw as string; } }
        /// <summary>
        /// Only a double counts here. The parser stores every number as a double, so 7 comes back
        /// as 7.0.
        /// </summary>
        public double? So { get { return Raw is double ? (double?)(double)Raw : null; } }
        public bool Dung { get { return Raw is bool && (bool)Raw; } }

        public List<string> DsChu()
        {
            var r = new List<string>();
            var m = Mang;
            // Elements that are not strings are skipped, so ["a", 1, "b"] gives ["a", "b"]. A node
            // that is not an array gives an empty list.
            if (m != null) foreach (var x in m) if (x.Chu != null) r.Add(x.Chu);
            return r;
        }
    }

    internal static class Json
    {
        public static JVal Doc(string s) { int i = 0; return DocGiaTri(s, ref i); }

        static void BoTrang(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static JVal DocGiaTri(string s, ref int i)
        {
            BoTrang(s, ref i);
            // Empty or whitespace-only input gives a node whose Raw is null, which looks the same
            // as a JSON null.
            if (i >= s.Length) return new JVal();
            char c = s[i];
            if (c == '{') return DocDoiTuong(s, ref i);
            if (c == '[') return DocMang(s, ref i);
            if (c == '"') return new JVal { Raw = DocChuoi(s, ref i) };
            // Literals are matched by prefix only, so "trueX" reads as true and leaves the index
            // on X.
            if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return new JVal { Raw = true }; }
            if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return new JVal { Raw = false }; }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return new JVal { Raw = null }; }
            // Any other character goes to DocSo. A character it cannot use leaves the index where
            // it is and gives 0, and the enclosing array or object loop then stops.
            return new JVal { Raw = DocSo(s, ref i) };
        }

        static JVal DocDoiTuong(string s, ref int i)
        {
            var d = new Dictionary<string, JVal>(StringComparer.Ordinal);
            i++;
            BoTrang(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return new JVal { Raw = d }; }
            while (i < s.Length)
            {
                BoTrang(s, ref i);
                string k = DocChuoi(s, ref i);
                BoTrang(s, ref i);
                // A missing colon is tolerated. A repeated key overwrites the earlier value, and
                // any character other than a comma or closing brace ends the object with the pairs
                // read so far.
                if (i < s.Length && s[i] == ':') i++;
                d[k] = DocGiaTri(s, ref i);
                BoTrang(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; break; }
                break;
            }
            return new JVal { Raw = d };
        }

        static JVal DocMang(string s, ref int i)
        {
            var l = new List<JVal>();
            i++;
            BoTrang(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return new JVal { Raw = l }; }
            while (i < s.Length)
            {
                l.Add(DocGiaTri(s, ref i));
                BoTrang(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; break; }
                break;
            }
            return new JVal { Raw = l };
        }

        static string DocChuoi(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return "";
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\')
                {
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            int ma;
                            // Four hex digits become one UTF-16 char, so a surrogate pair written
                            // as two escapes joins up again. Digits that do not parse give
                            // nothing, and they are then copied as plain text.
                            if (i + 4 <= s.Length && int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ma))
                            {
                                sb.Append((char)ma);
                                i += 4;
                            }
                            break;
                        // Covers escaped quote, backslash and slash, and copies any other escaped
                        // character literally.
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            // An unterminated string returns everything up to the end of the text.
            return sb.ToString();
        }

        static double DocSo(string s, ref int i)
        {
            int b = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E')) i++;
            double v;
            // Takes the longest run of sign, digit, dot and exponent characters, so "-1.5e3" gives
            // -1500. A run that does not parse, such as "1-2", is still consumed and gives 0.
            double.TryParse(s.Substring(b, i - b), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            return v;
        }

        /// <summary>Chuỗi JSON (đã thoát).</summary>
        public static string Thoat(string s)
        {
            var sb = new StringBuilder("\"");
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
