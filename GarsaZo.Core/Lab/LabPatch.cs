namespace GarsaZo.Core.Lab
{
    /// <summary>Una coppia di traduzione: testo sorgente originale -> testo italiano.</summary>
    public sealed class LabPatchVoce
    {
        public string GameId { get; set; }
        public string SourceText { get; set; }
        public string TextIt { get; set; }
        public string SourceKey { get; set; }
        public string Context { get; set; }
    }

    /// <summary>Una pagina di voci con il totale delle corrispondenze.</summary>
    public sealed class LabPatchPage
    {
        public int Total { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
        public LabPatchVoce[] Voci { get; set; }
    }

    /// <summary>Esito della predisposizione del file dati delle traduzioni.</summary>
    public sealed class LabPatchEnsureResult
    {
        public bool Ok { get; set; }
        public string Motivo { get; set; }
        public string Messaggio { get; set; }
        public string Versione { get; set; }
        /// <summary>File dati pronto all'uso.</summary>
        public string FileDati { get; set; }
        /// <summary>True se non e' stato scaricato nulla.</summary>
        public bool Cached { get; set; }
    }
}
