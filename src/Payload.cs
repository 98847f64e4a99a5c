/*
 * Compile-time description of the release this installer targets: package name, size, hash and
 * address, the file list name and SHA-256 that Delta fetches and checks, and the version string.
 */
namespace Minovel
{
    internal static class SetupPayload
    {
        public const string DataName = "MinovelPilote_1.4.data";
        public const long DataSize = 6947281664L;
        public const string DataSha256 = "5932dab28efb4ab14e2e8388965471d352bc5b2153fa8dc825d1b35f97b534c3";
        public const string DataUrl = "https://downloads.example/telecharger/MinovelPilote_1.4.data";
        public const string FilesName = "files_1.4.json";
        public const string FilesSha256 = "b4a8812ac72c404a25723b9b91ca8484a4b74568e7e78aa1201b4ce05682116a";
    }

    internal static class SetupVersion
    {
        public const string Value = "1.4";
    }
}
