/*
 * Finds a game's executable under an install root. FindGameExecutable first tries the catalog's
 * relative exe path and then the process name directly under the root. It accepts the first
 * candidate that PathSafety confirms exists inside the root. Otherwise it falls back to a
 * breadth-first search of the tree with FindExeInTree. Results are full paths, and the value is
 * null when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GarsaZo.Core.Games {
    public static class ExeLocator {
        public static string ProcessExeName(string processo) {
            if (string.IsNullOrEmpty(processo)) return null;
            // Example: "Game" becomes "Game.exe", while "Game.EXE" is kept unchanged.
            return processo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? processo : processo + ".exe";
        }

        /// <summary>
        /// filter is a Directory.GetFiles pattern, so wildcards work. The root is depth 0; with the
        /// default of 4, files are searched four levels down, but folders at that depth are not
        /// expanded.
        /// </summary>
        public static string FindExeInTree(string root, string filter, int maxDepth = 4) {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(filter)) return null;
            if (!Directory.Exists(root)) return null;
            // BFS: top-down, first match wins.
            Queue<Node> queue = new Queue<Node>();
            queue.Enqueue(new Node(root, 0));
            while (queue.Count > 0) {
                Node node = queue.Dequeue();
                try {
                    foreach (string file in Directory.GetFiles(node.Path, filter)) {
                        // The root check rejects any file that resolves outside root, and the
                        // result is returned as a full path.
                        if (PathSafety.IsFileUnderRoot(root, file)) return Path.GetFullPath(file);
                    }
                } catch { /* access denied: skip */ }
                // Files are listed before subfolders are queued, so a shallower match always wins
                // over a deeper one.
                if (node.Depth >= maxDepth) continue;
                try {
                    foreach (string dir in Directory.GetDirectories(node.Path)) {
                        queue.Enqueue(new Node(dir, node.Depth + 1));
                    }
                } catch { }
            }
            return null;
        }

        public static string FindGameExecutable(string root, string eseguibileRel, string processo) {
            if (string.IsNullOrEmpty(root)) return null;
            if (!Directory.Exists(root)) return null;

            List<string> candidati = new List<string>();
            if (!string.IsNullOrEmpty(eseguibileRel)) {
                candidati.Add(Path.Combine(root, eseguibileRel));
            }
            string proc = ProcessExeName(processo);
            if (!string.IsNullOrEmpty(proc)) {
                candidati.Add(Path.Combine(root, proc));
            }

            // Candidates are tried in order, the catalog path first; one that climbs out with ..
            // or points to an absolute path elsewhere fails IsFileUnderRoot and is skipped.
            foreach (string c in candidati) {
                if (PathSafety.IsFileUnderRoot(root, c)) return Path.GetFullPath(c);
            }

            if (!string.IsNullOrEmpty(proc)) {
                // The tree search runs only when there is a process name; eseguibileRel is never
                // used as a search pattern.
                return FindExeInTree(root, proc, 4);
            }
            return null;
        }

        /// <summary>
        /// One queued directory, with its distance from the search root.
        /// </summary>
        private sealed class Node {
            public string Path;
            public int Depth;
            public Node(string path, int depth) { Path = path; Depth = depth; }
        }
    }
}
