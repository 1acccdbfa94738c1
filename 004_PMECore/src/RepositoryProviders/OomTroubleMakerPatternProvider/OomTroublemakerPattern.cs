namespace PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider
{
    /// <summary>
    /// An update known to exhaust the memory of a WUA scan: its title pattern (a regular
    /// expression), for the product and architecture it applies to. An empty ProductGuid or
    /// Architecture applies to every device.
    /// </summary>
    public class OomTroublemakerPattern
    {
        public string TitlePattern { get; set; }
        public string ProductGuid { get; set; }
        public string Architecture { get; set; }
    }
}
