/*
 * Resolves the launcher's data locations under the user's local application data folder. Each
 * property rebuilds its path on every read. EnsureDirs creates only the folders, never the config
 * or catalog files.
 */
using System;
using System.IO;

namespace GarsaZo.Core.IO
{
    /// <summary>
    /// Cartelle dati launcher (in %LOCALAPPDATA%\GarsaZo)
    /// </summary>
    public static class LauncherPaths
    {
        /// <summary>
        /// The base folder on which every other path here is built.
        /// </summary>
        public static string DataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarsaZo");
            }
        }

        public static string StatoDir
        {
            get { return Path.Combine(DataDir, "stato"); }
        }

        public static string CacheDir
        {
            get { return Path.Combine(DataDir, "download"); }
        }

        public static string ConfigFile
        {
            get { return Path.Combine(DataDir, "config.json"); }
        }

        public static string CatalogCache
        {
            get { return Path.Combine(DataDir, "catalogo.json"); }
        }

        /// <summary>
        /// The config and catalog files live directly in DataDir, so creating DataDir is enough for
        /// them to be writable.
        /// </summary>
        public static void EnsureDirs()
        {
            string[] dirs = { DataDir, StatoDir, CacheDir };
            for (int i = 0; i < dirs.Length; i++)
            {
                if (!Directory.Exists(dirs[i])) Directory.CreateDirectory(dirs[i]);
            }
        }
    }
}
