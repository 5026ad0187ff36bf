using System;
using System.IO;
using System.Security.Cryptography;
using GarsaZo.Core.Catalog;
using GarsaZo.Core.Games;
using GarsaZo.Core.IO;

namespace GarsaZo.Core.Patching
{
    /// <summary>Conteggio dei file del registro di installazione (File[] e Modificati[]) mancanti o sovrascritti.</summary>
    public static class PatchIntegrity
    {
        /// <summary>
        /// A null record gives zero counts, so with no install record nothing reads as damaged
        /// here.
        /// </summary>
        public static IntegrityCounts Count(InstallState inst)
        {
            IntegrityCounts c = new IntegrityCounts();
            if (inst == null) return c;
            CountArr(inst.File, c);
            CountArr(inst.Modificati, c);
            return c;
        }

        private static void CountArr(PatchFileRecord[] arr, IntegrityCounts c)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                PatchFileRecord r = arr[i];
                if (r == null || string.IsNullOrEmpty(r.Percorso)) continue;
                // Each entry counts once. A missing file is only counted as missing, and only
                // files still present are compared with the fingerprint saved at install.
                if (!File.Exists(r.Percorso)) c.Mancanti++;
                else if (!Security.FileFingerprint.Matches(new Security.FileFingerprintInfo { Sha256 = r.Sha256, Dimensione = r.Dimensione, Modificato = r.Modificato }, r.Percorso)) c.Alterati++;
            }
        }
    }

    /// <summary>Voce del registro di installazione: un file copiato e il suo backup.</summary>
    public sealed class PatchFileRecord
    {
        /// <summary>Percorso del file nella cartella del gioco.</summary>
        public string Percorso { get; set; }
        /// <summary>Percorso relativo alla radice del gioco.</summary>
        public string Relativo { get; set; }
        /// <summary>SHA-256 al momento dell'installazione.</summary>
        public string Sha256 { get; set; }
        /// <summary>Dimensione in byte al momento dell'installazione.</summary>
        public long Dimensione { get; set; }
        /// <summary>Ultima scrittura al momento dell'installazione.</summary>
        public long Modificato { get; set; }
        /// <summary>Percorso del backup del file originale.</summary>
        public string Backup { get; set; }
    }

    public sealed class CopyRegistroResult
    {
        /// <summary>Voce del file copiato (per il registro principale File[]).</summary>
        public PatchFileRecord File { get; set; }
        /// <summary>Voce per Modificati quando il file apparteneva gia' al gioco.</summary>
        public PatchFileRecord Modificato { get; set; }
    }

    /// <summary>
    /// One record per replaced game file, each carrying the path of its backup.
    /// </summary>
    public sealed class ReplaceAssetsResult
    {
        public PatchFileRecord[] Modificati { get; set; }
    }

    /// <summary>Conteggio delle operazioni di disinstallazione (file rimossi, saltati, originali ripristinati).</summary>
    public sealed class UninstallCounts
    {
        public int Rimossi { get; set; }
        public int Saltati { get; set; }
        public int Ripristinati { get; set; }
    }

    /// <summary>Esito del calcolo dello stato di una patch installata, con il dettaglio da mostrare.</summary>
    public sealed class PatchStateResult
    {
        /// <summary>
        /// One of scaduta, allineabile, danneggiata, aggiornabile or attiva, as set by
        /// PatchStateCalculator.
        /// </summary>
        public string Stato { get; set; }
        public string Dettaglio { get; set; }
    }

    /// <summary>Calcolo dello stato di una patch installata: ritirata, da riallineare, danneggiata, scaduta, aggiornabile o attiva.</summary>
    public static class PatchStateCalculator
    {
        /// <summary>Calcola lo stato a partire dai conteggi di integrita' e dalle versioni di gioco e di patch.</summary>
        /// <param name="mancanti">File del registro non piu' presenti.</param>
        /// <param name="alterati">File del registro sovrascritti.</param>
        /// <param name="motoreAllinea">True se la traduzione e' a copia di payload: in quel caso il riferimento e' la build di gioco.</param>
        /// <param name="ora">Versione di gioco attuale (vuota se non leggibile).</param>
        /// <param name="instVg">Versione di gioco salvata con la patch (vuota se non salvata).</param>
        /// <param name="patchAdattaAlGioco">True se la patch e' adatta alla versione corrente del gioco.</param>
        /// <param name="versioneInst">Versione della patch installata.</param>
        /// <param name="versioneCatalogo">Versione disponibile nel catalogo (per il confronto).</param>
        /// <param name="ritirata">Motivo del ritiro della patch, se ritirata.</param>
        public static PatchStateResult Calculate(int mancanti, int alterati, bool motoreAllinea, string ora, string instVg, bool patchAdattaAlGioco, string versioneInst, string versioneCatalogo, string ritirata)
        {
            // Version drift needs both versions known and different under exact ordinal
            // comparison, so "1.2" and "1.2.0" count as different.
            bool vgDiversa = !string.IsNullOrEmpty(ora) && !string.IsNullOrEmpty(instVg) && !string.Equals(ora, instVg, StringComparison.Ordinal);
            // The current build is known but was not saved with the patch. Only the copia_payload
            // branch treats this as a reason to realign.
            bool vgNonSalvata = !string.IsNullOrEmpty(ora) && string.IsNullOrEmpty(instVg);
            bool danneggiata = mancanti > 0 || alterati > 0;
            // The checks run in priority order: withdrawn, realign (copia_payload only), damaged,
            // outdated, upgradable, active. Reordering them changes which state a game with
            // several problems shows.
            if (!string.IsNullOrEmpty(ritirata))
                return new PatchStateResult { Stato = "scaduta", Dettaglio = ritirata };
            // For copia_payload a version mismatch reports allineabile even when files are also
            // missing or overwritten.
            if (motoreAllinea)
            {
                if (vgDiversa || !patchAdattaAlGioco || vgNonSalvata)
                {
                    string why;
                    if (vgDiversa) why = "il gioco e' passato dalla versione " + instVg + " alla " + ora;
                    else if (vgNonSalvata) why = "la patch non ha il riferimento alla build di gioco: meglio riallineare alla " + ora;
                    else why = "la traduzione va riallineata alla versione " + ora + " del gioco";
                    return new PatchStateResult { Stato = "allineabile", Dettaglio = why };
                }
            }
            if (danneggiata)
                return new PatchStateResult { Stato = "danneggiata", Dettaglio = mancanti + " file mancanti, " + alterati + " sovrascritti" };
            // For other engines an empty current version never makes the patch outdated.
            if (vgDiversa || (!string.IsNullOrEmpty(ora) && !patchAdattaAlGioco))
            {
                string why = vgDiversa ? "il gioco e' passato dalla versione " + instVg + " alla " + ora : "la traduzione non e' adatta alla versione " + ora + " del gioco";
                return new PatchStateResult { Stato = "scaduta", Dettaglio = why };
            }
            // Any ordinal difference counts and no ordering is applied, so installed 1.1 with
            // catalog 1.0 also gives aggiornabile.
            if (!string.IsNullOrEmpty(versioneCatalogo) && !string.IsNullOrEmpty(versioneInst) && !string.Equals(versioneCatalogo, versioneInst, StringComparison.Ordinal))
                return new PatchStateResult { Stato = "aggiornabile", Dettaglio = "installata " + versioneInst + ", disponibile " + versioneCatalogo };
            return new PatchStateResult { Stato = "attiva", Dettaglio = "versione " + versioneInst };
        }
    }

    /// <summary>Stato di una patch installata e dettaglio, piu' il record di installazione e le versioni di gioco.</summary>
    public sealed class PatchStatusInfo
    {
        /// <summary>
        /// Besides the calculator's states, Evaluate also sets assente.
        /// </summary>
        public string Stato { get; set; }
        public string Dettaglio { get; set; }
        public InstallState Installazione { get; set; }
        public string VersioneGiocoOra { get; set; }
        public string VersioneGiocoPatch { get; set; }
    }

    /// <summary>Valutazione dello stato di traduzione di un gioco: file mancanti o sovrascritti e versione di gioco da riallineare.</summary>
    public static class PatchStatusEvaluator
    {
        /// <summary>True se la lingua (o la prima del gioco) si installa con il motore "copia_payload".</summary>
        public static bool IsMotoreAllinea(CatalogGame game, CatalogLingua lingua)
        {
            CatalogLingua l = lingua;
            // With no language given, falls back to the game's first one. The engine type is
            // compared ignoring case.
            if (l == null && game != null && game.Lingue != null && game.Lingue.Length > 0) l = game.Lingue[0];
            return l != null && l.Motore != null && string.Equals(l.Motore.Tipo, "copia_payload", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True se la versione di gioco richiesta dalla lingua coincide con quella attuale, o se una delle due non e' nota.</summary>
        public static bool PatchAdattaAlGioco(CatalogLingua lingua, string ora)
        {
            // A missing language, an unknown current version or no required version all count as
            // suitable, so missing data never marks the patch outdated.
            if (lingua == null || string.IsNullOrWhiteSpace(ora)) return true;
            string min = lingua.GameMinVersion;
            if (string.IsNullOrWhiteSpace(min)) return true;
            // Requires equality after trimming, ignoring case: a required "1.0" with current "1.1"
            // is not suitable.
            return string.Equals(min.Trim(), ora.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Stato di traduzione di un gioco: confronta il record di installazione con i file reali della cartella del gioco.</summary>
        public static PatchStatusInfo Evaluate(CatalogGame game, CatalogLingua linguaSel)
        {
            if (game == null) return new PatchStatusInfo { Stato = "assente", Dettaglio = "" };
            InstallState inst = InstallStateStore.TryRead(LauncherPaths.StatoDir, game.Id);
            // No install record means nothing is tracked, so no integrity or version checks run.
            if (inst == null) return new PatchStatusInfo { Stato = "assente", Dettaglio = "", Installazione = null };
            // The root saved at install wins over the one resolved from config, so checks look
            // where the files were copied.
            string radice = !string.IsNullOrEmpty(inst.Radice) ? inst.Radice : PatchInstaller.ResolveGameRoot(game, LauncherPaths.ConfigFile);
            string ora = "";
            // The current version stays empty unless the catalog says which file to read and what
            // to look for. An empty value turns off every version-based state.
            if (!string.IsNullOrEmpty(radice) && !string.IsNullOrEmpty(game.VersioneGiocoPercorso) && !string.IsNullOrEmpty(game.VersioneGiocoCerca))
                ora = GameVersionReader.ReadFromFile(radice, game.VersioneGiocoPercorso, game.VersioneGiocoCerca) ?? "";
            string instVg = inst.VersioneGioco ?? "";
            // Language order: the one recorded at install, then the selected one, then the
            // catalog's first.
            CatalogLingua l = FindLingua(game, inst.Lingua) ?? linguaSel ?? FirstLingua(game);
            bool motoreAllinea = IsMotoreAllinea(game, l);
            bool adatta = PatchAdattaAlGioco(l, ora);
            string versione = l != null ? l.Versione : "";
            string instV = inst.Versione ?? "";
            IntegrityCounts integrity = PatchIntegrity.Count(inst);
            // No withdrawal reason is passed here, so scaduta can only come from the version
            // checks.
            PatchStateResult calc = PatchStateCalculator.Calculate(integrity.Mancanti, integrity.Alterati, motoreAllinea, ora, instVg, adatta, instV, versione, null);
            return new PatchStatusInfo { Stato = calc.Stato, Dettaglio = calc.Dettaglio, Installazione = inst, VersioneGiocoOra = ora, VersioneGiocoPatch = instVg };
        }

        public static CatalogLingua FirstLingua(CatalogGame game)
        {
            if (game == null || game.Lingue == null || game.Lingue.Length == 0) return null;
            return game.Lingue[0];
        }

        public static CatalogLingua FindLingua(CatalogGame game, string codice)
        {
            // Codes compare ignoring case, and null entries in Lingue are skipped.
            if (game == null || game.Lingue == null || string.IsNullOrEmpty(codice)) return null;
            for (int i = 0; i < game.Lingue.Length; i++)
            {
                CatalogLingua l = game.Lingue[i];
                if (l == null) continue;
                if (string.Equals(l.Codice, codice, StringComparison.OrdinalIgnoreCase)) return l;
            }
            return null;
        }
    }
}
