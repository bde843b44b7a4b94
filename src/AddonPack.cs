namespace TellaNex;

public static class AddonPack
{
    public static string PacksDir => throw new NotImplementedException();
    public static void CheckReShade(string modsFolder) => throw new NotImplementedException();
    public static Task<InstalledMod> Install(Api api, ModInfo mod, KeyResult key, string modsFolder, Action<string, double> stage, CancellationToken ct, bool test) => throw new NotImplementedException();
}
