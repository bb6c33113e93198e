namespace ArchivePro;

public static unsafe partial class LA
{
    public static string Version => "";
    private static void UseUtf8Locale() { }
}
