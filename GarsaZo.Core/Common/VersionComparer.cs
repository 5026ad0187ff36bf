/*
 * Orders version strings by comparing their runs of digits as integers from left to right, so all
 * other characters only act as separators.
 */
using System;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.Common {
    public static class VersionComparer {
        public static int Compare(string a, string b) {
            int[] pa = SplitParts(a);
            int[] pb = SplitParts(b);
            // The shorter list is padded with zeros: "1.2" vs "1.10" gives [1,2] vs [1,10] and
            // returns -1, while "v1.2.0" and "1.2" compare equal.
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++) {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va < vb) return -1;
                if (va > vb) return 1;
            }
            return 0;
        }

        private static readonly Regex NonDigit = new Regex(@"[^\d]+", RegexOptions.CultureInvariant);

        private static int[] SplitParts(string raw) {
            if (raw == null) raw = "";
            // Leading or trailing non-digits produce empty tokens, which both loops skip; null, ""
            // and "beta" all become an empty array and compare equal to "0".
            string[] tokens = NonDigit.Split(raw);
            int count = 0;
            foreach (string t in tokens) {
                if (!string.IsNullOrEmpty(t)) count++;
            }
            int[] outv = new int[count];
            int idx = 0;
            foreach (string t in tokens) {
                if (string.IsNullOrEmpty(t)) continue;
                int v;
                // A digit run too large for int, such as 99999999999, counts as 0.
                if (!int.TryParse(t, out v)) v = 0;
                outv[idx++] = v;
            }
            return outv;
        }
    }
}
