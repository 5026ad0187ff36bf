/*
 * Installs a single pak file. It finds the named file anywhere in the extracted package, resolves
 * its destination under the game root, and hands the copy and its registry entry to
 * PatchFileOps.CopyWithRegistro.
 */
using System;
using System.IO;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    /// <summary>Installa le patch a pakchunk: copia il file .pak (di norma in ~mods) registrandolo nel registro di installazione.</summary>
    public static class UnrealPakEngine
    {
        public static CopyRegistroResult Install(string radice, string estratto, string statoDir, string fileName, string destinazioneRel, Action<int, string> report)
        {
            if (report == null) report = delegate { };
            // Without a name, a fixed default pak name is used.
            string name = string.IsNullOrEmpty(fileName) ? "DragonSword_IT.pak" : fileName;
            string src = FindFileRecursive(estratto, name);
            if (src == null) throw new FileNotFoundException("Nel pacchetto manca " + name + ".");
            // The default destination is DS\Content\Paks\~mods under the game root.
            string destRel = string.IsNullOrEmpty(destinazioneRel) ? Path.Combine("DS", "Content", "Paks", "~mods", name) : destinazioneRel;
            string dst = Path.Combine(radice, destRel);
            report(40, "Copio " + name + "...");
            CopyRegistroResult reg = PatchFileOps.CopyWithRegistro(src, dst, radice, statoDir, false);
            report(100, "Fatto.");
            return reg;
        }

        private static string FindFileRecursive(string root, string fileName)
        {
            if (!Directory.Exists(root)) return null;
            string[] q = Directory.GetFiles(root, fileName, SearchOption.AllDirectories);
            // Returns the first match in the order GetFiles gives, so if several subfolders hold a
            // file with this name, only one is used.
            foreach (string f in q) return f;
            return null;
        }
    }
}
