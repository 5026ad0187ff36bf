using System;
using System.IO;
using System.Reflection;
using System.Text;
using GarsaZo.Core.Common;
using GarsaZo.Core.Http;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Catalog
{
    /// <summary>Catalogo live dall'Hub, con ripiego su cache locale e catalogo sigillato.</summary>
    public static class CatalogLiveService
    {
        public const string CatalogRoute = "/api/v1/catalog";

        public static string CatalogApiFromHub(string hub)
        {
            return LauncherHttpClient.CombineUrl(hub, CatalogRoute);
        }

        /// <summary>
        /// Order: the hub (only with tryNetwork), then LauncherPaths.CatalogCache, then the sealed
        /// catalog file. A catalog read from the hub replaces the cache. Returns null when none of
        /// them gives a catalog; never throws.
        /// </summary>
        public static CatalogDocument LoadBest(string sealedCatalogPath, string catalogApiUrl, bool tryNetwork)
        {
            if (tryNetwork && !string.IsNullOrWhiteSpace(catalogApiUrl))
            {
                ApiJsonResult res = LauncherHttpClient.SendJson("GET", catalogApiUrl, null, null);
                CatalogDocument live = res.Ok ? TryParse(res.BodyText) : null;
                if (live != null)
                {
                    WriteCache(res.BodyText);
                    return live;
                }
            }
            CatalogDocument cached = TryParse(CatalogFileStore.TryReadRaw(LauncherPaths.CatalogCache));
            if (cached != null)
            {
                return cached;
            }
            return TryParse(CatalogFileStore.TryReadRaw(sealedCatalogPath));
        }

        /// <summary>
        /// The assembly version of GarsaZo.App.exe in baseDir (the version BetaUiActions reports),
        /// read without loading the assembly. Falls back to the entry assembly's version, then "".
        /// </summary>
        public static string LocalLauncherVersion(string baseDir)
        {
            try
            {
                string exe = Path.Combine(baseDir ?? "", "GarsaZo.App.exe");
                if (File.Exists(exe))
                {
                    Version v = AssemblyName.GetAssemblyName(exe).Version;
                    if (v != null)
                    {
                        return v.ToString();
                    }
                }
            }
            catch
            {
            }
            Assembly entry = Assembly.GetEntryAssembly();
            Version ev = entry != null ? entry.GetName().Version : null;
            return ev != null ? ev.ToString() : "";
        }

        /// <summary>True only when remote is not blank and newer than local ("1.4" equals "1.4.0.0").</summary>
        public static bool LauncherUpdateAvailable(string local, string remote)
        {
            if (string.IsNullOrWhiteSpace(remote))
            {
                return false;
            }
            return VersionComparer.Compare(local, remote) < 0;
        }

        private static CatalogDocument TryParse(string json)
        {
            try
            {
                return CatalogDocumentLoader.Parse(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A failed write only loses the cache, not the catalog just read.</summary>
        private static void WriteCache(string json)
        {
            try
            {
                string path = LauncherPaths.CatalogCache;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch
            {
            }
        }
    }
}
