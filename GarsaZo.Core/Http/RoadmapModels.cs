/*
 * Data holders for the roadmap, filled by RoadmapClient from hub JSON: a list result carries items
 * and stage options, and each item may carry progress metrics.
 */
using System;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    /// <summary>Percentuale + conteggi unità dalla traduzione sulla roadmap.</summary>
    public sealed class RoadmapProgress
    {
        public int TotalStrings { get; set; }
        public int TranslatedStrings { get; set; }
        public int ReviewPct { get; set; }
        public int TranslationPct { get; set; }
        /// <summary>
        /// RoadmapClient sets this to true whenever it builds a progress object from a reply's
        /// "progress" object.
        /// </summary>
        public bool HasMetrics { get; set; }
    }

    /// <summary>Voce della roadmap.</summary>
    public sealed class RoadmapItem
    {
        /// <summary>
        /// Nullable: null when the reply had no usable id.
        /// </summary>
        public int? Id { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Platform { get; set; }
        public string Stage { get; set; }
        public string StageLabel { get; set; }
        public string StatusReason { get; set; }
        public int Votes { get; set; }
        public string LinkedGameId { get; set; }
        public RoadmapProgress Progress { get; set; }
    }

    public sealed class RoadmapStageOption
    {
        public string Code { get; set; }
        public string Label { get; set; }
    }

    public sealed class RoadmapListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public RoadmapItem[] Items { get; set; }
        public RoadmapStageOption[] Stages { get; set; }
    }

}
