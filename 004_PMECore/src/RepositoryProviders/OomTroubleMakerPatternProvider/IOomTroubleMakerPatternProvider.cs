using System.Collections.Generic;
using PME.Contracts.Common;

namespace PME.Core.RepositoryProviders.OomTroubleMakerPatternProvider
{
    /// <summary>
    /// Matches low-memory candidate processes against stored patterns to name likely causes.
    /// </summary>
    public interface IOomTroubleMakerPatternProvider : IRepositoryProvider<OomTroublemakerPattern>
    {
        /// <summary>
        /// Compares all candidates with the all patterns in the repository. If the candidates are recognized from the static patterns it means
        /// that we have the scenario 3. or 4. from the feature description. For those we show a list of candidates that are possible to blame.
        /// </summary>
        /// <param name="candidates">The list of candidates that are possible to fulfil the first two preconditions from the feature.</param>
        /// <returns>If candidates are matching they are converted to a string that is presented to the customer. Otherwise <c>null</c>.</returns>
        string GuessOomTroublemaker(IEnumerable<OomCandidate> candidates);
    }
}
