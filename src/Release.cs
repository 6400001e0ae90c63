namespace ZalvoVia
{
    // Single source of truth for the distributed installer package.
    public static class Release
    {
        public const string Url = "https://download.example/releases/1.0.70-process-access-20260920/windows-x64/Talsavio-Package.exe";
        /// <summary>
        /// Url, Size and Hash must describe the same file; changing one alone makes every download
        /// fail verification.
        /// </summary>
        public const long Size = 243012782;
        public const string Hash = "37CEDEDF42D5399FB71D2B0AF4330F8C46D511C050C18783FF7BB9898052BF13";
    }
}
