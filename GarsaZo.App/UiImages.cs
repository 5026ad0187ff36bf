/*
 * Resolves image paths under a risorse folder next to the executable and loads them as frozen
 * bitmaps, returning null instead of throwing when a file is missing or unreadable. LoadFile does
 * all decoding, while LoadSfondo, LoadLogo and LoadCardArt only build the path and pick a decode
 * width. LoadCardArt falls back from the screenshot folder to the background image, and ListScatti
 * applies the same screenshot filter, returning full paths in case-insensitive order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace GarsaZo.App
{
    public static class UiImages
    {
        public static string RisorseDir
        {
            // Recomputed on each access from the application base directory, not from the working
            // directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "risorse"); }
        }

        public static string SfondiDir
        {
            get { return Path.Combine(RisorseDir, "sfondi"); }
        }

        public static string ScattiDir
        {
            get { return Path.Combine(RisorseDir, "scatti"); }
        }

        /// <summary>
        /// OnLoad reads the file fully during EndInit so it is not held open, and Freeze makes the
        /// bitmap immutable; a decodeWidth of 0 or less keeps the full size.
        /// </summary>
        public static BitmapImage LoadFile(string path, int decodeWidth = 0)
        {
            // A relative path makes the absolute Uri throw, which also ends in null through the
            // catch.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        public static BitmapImage LoadSfondo(string fileName, int decodeWidth = 1920)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            // Only the file-name part is kept, so a value such as ..\x.png still resolves inside
            // sfondi.
            string safe = Path.GetFileName(fileName);
            return LoadFile(Path.Combine(SfondiDir, safe), decodeWidth);
        }

        public static BitmapImage LoadLogo(int decodeWidth = 512)
        {
            return LoadFile(Path.Combine(RisorseDir, "logo.png"), decodeWidth);
        }

        /// <summary>Prima immagine dentro scatti/&lt;cartella&gt;, ordine alfabetico.</summary>
        public static BitmapImage LoadCardArt(string scattiFolder, string sfondoFile)
        {
            if (!string.IsNullOrEmpty(scattiFolder))
            {
                string dir = Path.Combine(ScattiDir, scattiFolder);
                if (Directory.Exists(dir))
                {
                    string[] files = Directory.GetFiles(dir);
                    // Sorted because GetFiles guarantees no order; the first file that decodes is
                    // returned, and files that fail to load are skipped.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (string f in files)
                    {
                        string ext = Path.GetExtension(f);
                        if (ext == null) continue;
                        ext = ext.ToLowerInvariant();
                        if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") continue;
                        BitmapImage bi = LoadFile(f, 640);
                        if (bi != null) return bi;
                    }
                }
            }
            // Reached when the folder name is empty, the folder is missing, or no jpg or png in it
            // decodes; the background uses the same 640 width.
            return LoadSfondo(sfondoFile, 640);
        }

        public static string[] ListScatti(string scattiFolder)
        {
            // An empty array, never null, comes back for a missing name or folder.
            if (string.IsNullOrEmpty(scattiFolder)) return new string[0];
            string dir = Path.Combine(ScattiDir, scattiFolder);
            if (!Directory.Exists(dir)) return new string[0];
            var outList = new List<string>();
            foreach (string f in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(f);
                if (ext == null) continue;
                ext = ext.ToLowerInvariant();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png")
                    outList.Add(f);
            }
            outList.Sort(StringComparer.OrdinalIgnoreCase);
            return outList.ToArray();
        }
    }
}
