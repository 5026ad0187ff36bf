/*
 * Data shapes for guardians assigned to a game and for candidate users, plus result wrappers. Each
 * wrapper pairs an Ok flag and Error text with either a list of items or a single guardian. The
 * types hold values only, with no parsing or request logic.
 */
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    public sealed class GuardianItem
    {
        public int UserId { get; set; }
        public string Nickname { get; set; }
        public string GameId { get; set; }
        public string AssignedAt { get; set; }
    }

    public sealed class GuardianListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public GuardianItem[] Items { get; set; }
    }

    public sealed class GuardianMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public GuardianItem Guardian { get; set; }
    }

    public sealed class GuardianCandidateItem
    {
        public int UserId { get; set; }
        public string Nickname { get; set; }
        public int AcceptedOnGame { get; set; }
        /// <summary>
        /// Nullable, so a candidate without a score can carry null instead of a 0 that would read
        /// as a real score.
        /// </summary>
        public double? ReputationScore { get; set; }
        public int ReleaseCount { get; set; }
        public string Reason { get; set; }
    }

    public sealed class GuardianCandidatesResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public GuardianCandidateItem[] Items { get; set; }
    }
}
