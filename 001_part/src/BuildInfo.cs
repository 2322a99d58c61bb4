internal static class BuildInfo {
    public const string ProductCode = "";
    public const string MsiSha256 = "";
    public const bool UnifiedCandidate = true;
    public const string EnrollmentStateName = "TallatixUnifiedClientCandidate";
    public const string InstallerLogStateName = "TallatixUnifiedInstallerLogs";
    public const string ProductTitle = "TALLATIX Unified Candidate";
    public const string NativeOidcProfileSha256 = "6579DFEF666118D66F7CAC57A8B991F69E1B26A23ECC63F12ADD7AC5AC868C6B";
}
