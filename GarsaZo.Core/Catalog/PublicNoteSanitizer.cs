using System.Collections.Generic;

namespace GarsaZo.Core.Catalog
{
    /// <summary>Cleans the public release notes ("modifiche") of a catalog language.</summary>
    public static class PublicNoteSanitizer
    {
        /// <summary>Each note trimmed; null and blank notes dropped. Never returns null.</summary>
        public static string[] CleanAll(string[] notes)
        {
            var list = new List<string>();
            if (notes == null) return list.ToArray();
            foreach (string n in notes)
            {
                if (string.IsNullOrWhiteSpace(n)) continue;
                list.Add(n.Trim());
            }
            return list.ToArray();
        }
    }
}
