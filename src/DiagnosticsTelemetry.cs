namespace UniversalMoonCostConfig
{
    // Counts kept in memory of what the last discovery found and how many steps failed.
    internal static class DiagnosticsTelemetry
    {
        public static int Errors;
        public static int MoonsFound;
        public static int MoonsSetElsewhere;
    }
}
