internal static class BuildInfo {
    public const string ProductCode = "";
    public const string MsiSha256 = "";
    public const bool UnifiedCandidate = true;
    public const string EnrollmentStateName = "TallatixUnifiedClientCandidate";
    public const string InstallerLogStateName = "TallatixUnifiedInstallerLogs";
    public const string ProductTitle = "TALLATIX Unified Candidate";
    public const string NativeOidcProfileSha256 = "8A261590A38B9ED6577FE013F0EE11D319DBAF19AB707972D113A9C702604C26";
}
