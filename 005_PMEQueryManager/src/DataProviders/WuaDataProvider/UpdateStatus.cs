namespace PME.QueryManager.DataProviders.WuaDataProvider
{
   /// <summary>
   /// The explicit numbers are the stored and compared values; do not renumber existing members.
   /// </summary>
   public enum UpdateStatus
   {
      NotInstalled    = 0,
      /// <summary>
      /// No status was read: the same value as NotInstalled, which a row without a status is.
      /// </summary>
      NotSet          = NotInstalled,
      Installed       = 1,
      InstalledWithError = 2,
      Uninstalled     = 3,
      UninstalledWithError = 4,
      Aborted         = 5,
      Failed          = 6,
      NotStarted      = 7,
      InProgress      = 8,
      Declined        = 9,
      Unknown         = 10,
      /// <summary>
      /// An installed update's status in the history that an adapter reports.
      /// </summary>
      Succeeded       = 11
   }
}
