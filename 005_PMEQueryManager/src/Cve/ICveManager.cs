/*
 * Returns the CVEs for the given KBs that are new, and saves the delta.
 */
using System.Collections.Generic;

namespace PME.QueryManager.Cve
{
   public interface ICveManager
   {
      IEnumerable<PME.Contracts.QueryManager.Cve.Cve> GetNewCvesAndSaveDelta(IEnumerable<string> kbs);
   }
}
