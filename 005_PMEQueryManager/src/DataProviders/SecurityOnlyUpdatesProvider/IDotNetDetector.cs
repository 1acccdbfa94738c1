/*
 * Lists the installed .NET versions as registry entries, using the given framework repository
 * provider.
 */
using System.Collections.Generic;

namespace PME.QueryManager.DataProviders.SecurityOnlyUpdatesProvider
{
   public interface IDotNetDetector
   {
      List<DotNetRegistry> InstalledDotNetVersions(IDotNetFrameworkRepositoryProvider dotNetRepositoryProvider);
   }
}
