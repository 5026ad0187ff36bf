/*
 * Case-insensitive substring search over a game's name, edition and id, used to narrow a list of
 * CatalogGameRef by a typed query; Filter keeps the input order and skips null entries.
 */
using System;
using System.Collections.Generic;

namespace GarsaZo.Core.Catalog {
    public sealed class CatalogGameRef {
        public string Id { get; set; }
        public string Nome { get; set; }
        public string Edizione { get; set; }

        public CatalogGameRef() { }

        public CatalogGameRef(string id, string nome, string edizione) {
            Id = id;
            Nome = nome;
            Edizione = edizione;
        }
    }

    public static class CatalogFilter {
        public static bool Matches(string nome, string edizione, string id, string query) {
            string t = query == null ? "" : query.Trim();
            // A null, empty or whitespace-only query matches every game.
            if (t.Length == 0) return true;
            string q = t.ToLowerInvariant();
            // The three fields are joined with single spaces before the search, so a query may
            // span them: nome "Foo", edizione "Gold" and id "foo-g" give "foo gold foo-g", which
            // contains "o gold".
            return string.Format("{0} {1} {2}", nome ?? "", edizione ?? "", id ?? "")
                .ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
        }

        public static List<CatalogGameRef> Filter(IEnumerable<CatalogGameRef> games, string query) {
            List<CatalogGameRef> results = new List<CatalogGameRef>();
            if (games == null) return results;
            foreach (CatalogGameRef g in games) {
                if (g != null && Matches(g.Nome, g.Edizione, g.Id, query)) results.Add(g);
            }
            return results;
        }
    }
}
