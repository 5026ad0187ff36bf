using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace GarsaZo.Core.Patching
{
    /// <summary>
    /// Copies Aniimo's base Lua set (Aniimo_Data\cvs\res\lua) to the copies the game reads: the
    /// StreamingAssets folder and the build folder under patchv2\lua\ver, where they exist.
    /// </summary>
    public static class AniimoLuaSync
    {
        private static readonly string[] LuaFiles = { "LuaScripts.xdf", "LuaScripts.xdt", "LuaCacheVer.txt" };

        /// <summary>
        /// The build folder name of a dotted numeric version ("1.0.5" stays "1.0.5"); null when
        /// the version is blank or not of that form.
        /// </summary>
        public static string GetBuildFolderFromVersion(string versione)
        {
            string v = (versione ?? "").Trim();
            return Regex.IsMatch(v, @"^\d+(\.\d+)*$") ? v : null;
        }

        /// <summary>
        /// Records each copy through PatchFileOps.CopyWithRegistro (a replaced copy is backed up).
        /// A folder without an Aniimo base Lua set gives an empty result.
        /// </summary>
        public static CopiaPayloadResult Sync(string radice, string versioneGioco, string statoDir)
        {
            var files = new List<PatchFileRecord>();
            var mods = new List<PatchFileRecord>();
            var result = new CopiaPayloadResult { File = new PatchFileRecord[0], Modificati = new PatchFileRecord[0] };
            if (string.IsNullOrEmpty(radice)) return result;
            string data = Path.Combine(radice, "Aniimo_Data");
            string baseDir = Path.Combine(data, "cvs", "res", "lua");
            if (!File.Exists(Path.Combine(baseDir, "LuaScripts.xdf"))) return result;

            var targets = new List<string>();
            if (Directory.Exists(Path.Combine(data, "StreamingAssets")))
                targets.Add(Path.Combine(data, "StreamingAssets", "cvs", "res", "lua"));
            string build = GetBuildFolderFromVersion(versioneGioco);
            string verRoot = Path.Combine(data, "cvs", "res", "patchv2", "lua", "ver");
            if (build != null && Directory.Exists(verRoot))
                targets.Add(Path.Combine(verRoot, build));

            foreach (string dir in targets)
            {
                foreach (string name in LuaFiles)
                {
                    string src = Path.Combine(baseDir, name);
                    string dst = Path.Combine(dir, name);
                    if (!File.Exists(src)) continue;
                    // A copy that already holds the same bytes is left alone.
                    if (File.Exists(dst) && Security.FileFingerprint.ComputeSha256Hex(src) == Security.FileFingerprint.ComputeSha256Hex(dst))
                        continue;
                    CopyRegistroResult r = PatchFileOps.CopyWithRegistro(src, dst, radice, statoDir, true);
                    if (r.File != null) files.Add(r.File);
                    if (r.Modificato != null) mods.Add(r.Modificato);
                }
            }
            result.File = files.ToArray();
            result.Modificati = mods.ToArray();
            return result;
        }
    }
}
