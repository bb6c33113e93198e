namespace ArchivePro;

// SKELETON — being written.
public static class ShellIntegration
{
    public static bool IsInstalled => false;
    public static string Install() => "";
    public static string Remove() => "";
}
