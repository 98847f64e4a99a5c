namespace Minovel
{
    // La version que publient les tests (Tests.cs, contenu fixe): hash de sa liste 1.4,
    // taille et hash de son paquet complet.
    internal static class SetupPayload
    {
        public const string DataName = "MinovelPilote_1.4.data";
        public const long DataSize = 50000L;
        public const string DataSha256 = "e3ad6880ed73505779d384684eaa8ce48fdee58976626556be23578bf7d24903";
        public const string DataUrl = "https://downloads.example/telecharger/MinovelPilote_1.4.data";
        public const string FilesName = "files_1.4.json";
        public const string FilesSha256 = "8b9ac1c9522390a05a7a01e0ab91f8e81954c96fb5a10b1cd4c42a15f1342c2a";
    }

    internal static class SetupVersion
    {
        public const string Value = "1.4";
    }
}
