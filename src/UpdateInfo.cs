namespace ArchivePro;

/// <summary>What version.json announces: the version, its notes, and the package for this system.</summary>
public class UpdateInfo
{
    public System.Version Version;
    public string Date = "";
    public long Size;
    public string Notes = "";
    /// <summary>Stays null when the feed has no package for this system.</summary>
    public string Url;
    public string Sha256 = "";
}
