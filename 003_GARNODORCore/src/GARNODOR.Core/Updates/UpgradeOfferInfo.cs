namespace GARNODOR.Core.Updates;

/// <summary>
/// Metadata-only upgrade offer (e.g. trial -> full next major). It never starts a download.
/// </summary>
public sealed class UpgradeOfferInfo
{
    public string Edition { get; set; } = "";
    public int? TargetMajorVersion { get; set; }
    public bool Available { get; set; }

    /// <summary>
    /// TargetMajorVersion stays null, so an unavailable offer carries only the edition.
    /// </summary>
    public static UpgradeOfferInfo None(string edition) => new() { Edition = edition, Available = false };
}
