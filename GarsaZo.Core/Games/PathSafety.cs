/*
 * Path helpers that keep found files inside an install root and turn absolute paths into paths
 * relative to that root.
 */
using System;
using System.IO;

namespace GarsaZo.Core.Games {
    public static class PathSafety {
        public static bool IsFileUnderRoot(string root, string filePath) {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(filePath)) return false;
            // Only an existing file can pass, so a candidate path that is missing on disk is
            // rejected before any comparison.
            if (!File.Exists(filePath)) return false;
            try {
                // The trailing separator stops false prefix matches: with root C:\Game, the path
                // C:\Game2\a.exe does not start with C:\Game\ and is rejected.
                string fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string fullFile = Path.GetFullPath(filePath);
                return fullFile.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        public static string GetRelativeFrom(string root, string path) {
            // Unlike IsFileUnderRoot, this does no full-path normalisation. Root C:\G and path
            // C:\G\bin\a.exe give bin\a.exe, while a path outside root falls back to its file
            // name.
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return path == null ? "" : Path.GetFileName(path);
            string norm = root.TrimEnd('\\') + Path.DirectorySeparatorChar;
            if (path.StartsWith(norm, StringComparison.OrdinalIgnoreCase)) {
                return path.Substring(norm.Length);
            }
            return Path.GetFileName(path);
        }

        public static string NormalizeRoot(string path) {
            if (string.IsNullOrEmpty(path)) return path;
            try {
                // A path that cannot be resolved is returned unchanged instead of throwing.
                return Path.GetFullPath(path);
            } catch {
                return path;
            }
        }
    }
}
