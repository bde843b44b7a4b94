using System.IO.Compression;

namespace TellaNex;

public static class ReShadePart
{
    public static string ParkedZip(string modsFolder, string id) => throw new NotImplementedException();
    public static List<ZipArchiveEntry> Entries(ZipArchive z) => throw new NotImplementedException();
    public static void Install(string parkedZip) => throw new NotImplementedException();
    public static bool Is(InstalledMod r) => throw new NotImplementedException();
    public static void Remove(InstalledMod r) => throw new NotImplementedException();
}
