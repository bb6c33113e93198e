namespace ArchivePro
{
    // Which container a file really is.
    public enum Fmt { Zip, SevenZip, Tar, TarGz, TarBz2, TarXz, TarZst, Other }
}
