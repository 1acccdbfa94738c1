namespace PME.QueryManager.DataProviders.WuaDataProvider
{
   /// <summary>
   /// The explicit numbers are the stored and compared values; do not renumber existing members.
   /// </summary>
   public enum UpdateStatus
   {
      NotInstalled    = 0,
      Installed       = 1,
      InstalledWithError = 2,
      Uninstalled     = 3,
      UninstalledWithError = 4,
      Aborted         = 5,
      Failed          = 6,
      NotStarted      = 7,
      InProgress      = 8,
      Declined        = 9,
      Unknown         = 10
   }
}
