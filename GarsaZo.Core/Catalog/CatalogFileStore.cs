using System.IO;
using System.Text;

namespace GarsaZo.Core.Catalog
{
    public static class CatalogFileStore
    {
        /// <summary>The file's UTF-8 text, or null when it is missing or unreadable. Never throws.</summary>
        public static string TryReadRaw(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return File.ReadAllText(path, Encoding.UTF8);
            }
            catch
            {
                return null;
            }
        }
    }
}
