/*
 * Shared codes for the analyzer: reasons a report cannot be used, the numeric process exit codes,
 * and the health grades a battery can be given.
 */
namespace BatteryAnalyzer
{
    internal enum ReportProblem
    {
        NotFound,
        Folder,
        AccessDenied,
        Unreadable,
        Empty,
        TooLarge,
        Binary,
        Damaged,
        NotBatteryReport,
        Unrecognized,
        NoBatteryData
    }

    internal static class ExitCodes
    {
        public const int Ok = 0;
        public const int NoData = 1;
        public const int BadArguments = 2;
        public const int ReportUnreadable = 3;
        public const int OutputError = 4;
    }

    internal enum HealthStatus
    {
        /// <summary>
        /// Unknown is the first member, so it is the default value of any HealthStatus field that
        /// is never assigned.
        /// </summary>
        Unknown,
        Excellent,
        Good,
        Worn,
        ReplaceSoon
    }
}
