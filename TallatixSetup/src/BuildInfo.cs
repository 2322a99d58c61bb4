/// <summary>
/// Build-time constants: the product code Bootstrap passes to msiexec /x, the expected SHA-256 of
/// the embedded MSI, and the log folder name Bootstrap compares with its own.
/// </summary>
internal static class BuildInfo {
    public const string ProductCode = "{77E7A94E-36AE-616D-FFC2-4127BC520D60}";
    public const string MsiSha256 = "6DF1041E71983FA3DE2B6F5A3B5AEA87B0563BBDB9A8228279F8B82D73564D12";
    public const bool UnifiedCandidate = true;
    public const string EnrollmentStateName = "TallatixUnifiedClientCandidate";
    public const string InstallerLogStateName = "TallatixUnifiedInstallerLogs";
    public const string ProductTitle = "TALLATIX Unified Candidate";
    public const string NativeOidcProfileSha256 = "6579DFEF666118D66F7CAC57A8B991F69E1B26A23ECC63F12ADD7AC5AC868C6B";
}
