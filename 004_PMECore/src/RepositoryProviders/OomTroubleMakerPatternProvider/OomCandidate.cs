using System;

namespace PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider
{
    /// <summary>
    /// An update found by a WUA scan that ran out of memory, as a candidate for its cause.
    /// </summary>
    public class OomCandidate
    {
        public string Guid { get; set; }
        public string Title { get; set; }
        public DateTime ReleaseDate { get; set; }
        public bool IsSuperseded { get; set; }
        public long Size { get; set; }
    }
}
