using System.Collections.Generic;

namespace GarsaZo.Core.Catalog
{
    public static class CatalogVisibility
    {
        /// <summary>
        /// An admin sees every game, anyone else only the games with Pubblico true. Catalog order is
        /// kept and the result is never null.
        /// </summary>
        public static CatalogGame[] FilterForUser(CatalogGame[] all, bool admin)
        {
            List<CatalogGame> list = new List<CatalogGame>();
            if (all == null)
            {
                return list.ToArray();
            }
            foreach (CatalogGame g in all)
            {
                if (admin || (g != null && g.Pubblico))
                {
                    list.Add(g);
                }
            }
            return list.ToArray();
        }
    }
}
