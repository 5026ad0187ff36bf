/*
 * Locates a game's install folder by probing for a marker file or folder named by sonda.
 * FindOnDisk drives the search in a fixed order: first the catalog's known relative paths on every
 * ready drive, then FindXbox, then top-level folders of each drive that match cartellaFiltro.
 * FindXbox checks the package roots listed in the Gaming Services registry key, then folders
 * inside the standard Xbox container directories. The first folder found to contain the marker is
 * returned, and IO and registry errors are swallowed so that a failing candidate counts as a miss.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace GarsaZo.Core.Games {
    public static class GameFinder {
        /// <summary>
        /// Tries percorso itself and then its Content subfolder, and returns whichever directly
        /// contains sonda as a file or folder. sonda may be a relative subpath, and an invalid path
        /// makes that candidate a miss.
        /// </summary>
        public static string ResolveRootWithSonda(string percorso, string sonda) {
            if (string.IsNullOrEmpty(percorso) || string.IsNullOrEmpty(sonda)) return null;
            string[] provare = {
                percorso,
                Path.Combine(percorso, "Content")
            };
            foreach (string t in provare) {
                try {
                    if (File.Exists(Path.Combine(t, sonda)) || Directory.Exists(Path.Combine(t, sonda))) {
                        return t;
                    }
                } catch { }
            }
            return null;
        }

        public static List<string> GetXboxPackageRoots() {
            List<string> radici = new List<string>();
            try {
                // Reads the Gaming Services package repository under HKLM; when the key is absent
                // or cannot be read, the list comes back empty.
                using (RegistryKey pkg = Registry.LocalMachine.OpenSubKey(
                           @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Root")) {
                    if (pkg == null) return radici;
                    CollectXboxRoots(pkg, radici);
                }
            } catch { }
            return radici;
        }

        /// <summary>
        /// Walks the whole subtree depth-first and collects every Root value. Each child key is
        /// disposed after its recursion, and a failure inside one child only skips that branch.
        /// </summary>
        private static void CollectXboxRoots(RegistryKey key, List<string> radici) {
            if (key == null) return;
            try {
                object val = key.GetValue("Root");
                if (val != null) {
                    string rp = val.ToString() ?? "";
                    // Example: \\?\D:\Games\Pkg+ becomes D:\Games\Pkg. Values that differ from an
                    // existing entry only by case are not added again.
                    if (rp.StartsWith(@"\\?\", StringComparison.Ordinal)) rp = rp.Substring(4);
                    rp = rp.TrimEnd('+');
                    if (rp.Length > 0 && !ContainsIgnoreCase(radici, rp)) radici.Add(rp);
                }
            } catch { }
            foreach (string sk in key.GetSubKeyNames()) {
                try {
                    using (RegistryKey child = key.OpenSubKey(sk)) {
                        CollectXboxRoots(child, radici);
                    }
                } catch { }
            }
        }

        public static List<string> GetXboxContainerDirs() {
            List<string> dirs = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives()) {
                if (!d.IsReady) continue;
                string root;
                try { root = d.RootDirectory.FullName; } catch { continue; }
                // Only these three fixed folders directly under each drive root are considered,
                // and only if they exist.
                string[] sub = { "XboxGames", @"Program Files\ModifiableWindowsApps", @"Program Files\WindowsApps" };
                foreach (string s in sub) {
                    string dir = Path.Combine(root, s);
                    if (Directory.Exists(dir) && !ContainsIgnoreCase(dirs, dir)) dirs.Add(dir);
                }
            }
            return dirs;
        }

        public static List<string> GetFilesystemRoots() {
            List<string> radici = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives()) {
                // Drives that are not ready, such as an empty removable drive, are left out.
                if (!d.IsReady) continue;
                try {
                    radici.Add(d.RootDirectory.FullName);
                } catch { }
            }
            return radici;
        }

        public static string FindXbox(string sonda, string cartellaFiltro) {
            List<string> packageRoots = GetXboxPackageRoots();
            foreach (string pr in packageRoots) {
                string rootGioco = ResolveRootWithSonda(pr, sonda);
                if (rootGioco != null) return rootGioco;
            }

            // Without cartellaFiltro, every folder directly inside each container is probed;
            // deeper folders are never searched here, and a container that cannot be listed is
            // skipped.
            string filter = string.IsNullOrEmpty(cartellaFiltro) ? "*" : cartellaFiltro;
            List<string> contenitori = GetXboxContainerDirs();
            foreach (string cont in contenitori) {
                try {
                    foreach (string d in Directory.GetDirectories(cont, filter)) {
                        string rootGioco = ResolveRootWithSonda(d, sonda);
                        if (rootGioco != null) return rootGioco;
                    }
                } catch { }
            }
            return null;
        }

        public static string FindOnDisk(string sonda, string[] percorsiNoti, string cartellaFiltro) {
            if (string.IsNullOrEmpty(sonda)) return null;
            List<string> radici = GetFilesystemRoots();

            // Known paths are tried drive by drive against every drive root. The folder itself is
            // returned, without the Content fallback that ResolveRootWithSonda adds.
            if (percorsiNoti != null) {
                foreach (string dr in radici) {
                    foreach (string pr in percorsiNoti) {
                        if (string.IsNullOrEmpty(pr)) continue;
                        string root = Path.Combine(dr, pr);
                        string testExe = Path.Combine(root, sonda);
                        try {
                            if (File.Exists(testExe) || Directory.Exists(testExe)) return root;
                        } catch { }
                    }
                }
            }

            // The Xbox search runs only after every known path misses, and the drive-wide folder
            // scan below comes last.
            string xbox = FindXbox(sonda, cartellaFiltro);
            if (xbox != null) return xbox;

            if (!string.IsNullOrEmpty(cartellaFiltro)) {
                foreach (string dr in radici) {
                    try {
                        // Only the top-level folders of each drive are matched against
                        // cartellaFiltro, used here as a search pattern.
                        foreach (string cartella in Directory.GetDirectories(dr, cartellaFiltro)) {
                            string test = Path.Combine(cartella, sonda);
                            if (File.Exists(test) || Directory.Exists(test)) return cartella;
                        }
                    } catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear, ordinal, case-insensitive lookup that keeps the root lists free of duplicates.
        /// </summary>
        private static bool ContainsIgnoreCase(List<string> list, string value) {
            foreach (string s in list) {
                if (string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
