namespace EtgMultiplayer
{
    /// <summary>
    /// One NPC's page in the bilingual guide (NpcWikiCatalog): Chinese text with optional English
    /// twins, and the lowercase aliases FindByRawName looks for in a raw in-game name.
    /// </summary>
    internal sealed class NpcWikiEntry
    {
        public string id;
        public string title, titleEn;
        public string category, categoryEn;
        public string summary, summaryEn;
        public string[] aliases;
    }
}
