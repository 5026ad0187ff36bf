/*
 * Result and item shapes for the report endpoints, filled by ReportsClient. ReportsListResult
 * carries a list of reports plus an unread counter, which only the admin listing fills.
 * ReportMutateResult carries the id of the report created or changed. ReportDetailResult holds one
 * report with its message thread.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace GarsaZo.Core.Http
{
    public sealed class ReportItem
    {
        public int Id { get; set; }
        public string GameId { get; set; }
        public string GameName { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
        public string Nickname { get; set; }
        public string CreatedAt { get; set; }
        public string PatchVersion { get; set; }
        public bool Unread { get; set; }
        public bool HasScreenshot { get; set; }
    }

    public sealed class ReportsListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Unread { get; set; }
        public ReportItem[] Items { get; set; }
    }

    public sealed class ReportMutateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// For Submit and SubmitBrokenJson this is the id parsed from the response, or 0. For
        /// SetStatus and Delete it is the id that was passed in.
        /// </summary>
        public int Id { get; set; }
    }

    public sealed class ReportMessage
    {
        public int Id { get; set; }
        public string Body { get; set; }
        public string Nickname { get; set; }
        public bool IsAdmin { get; set; }
        public string CreatedAt { get; set; }
    }

    public sealed class ReportDetailResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Stays 0 when no response was received. Local validation failures set it to 400 or 401.
        /// </summary>
        public int Status { get; set; }
        public ReportItem Report { get; set; }
        public ReportMessage[] Messages { get; set; }
    }
}
