/*
 * Holds a WUA history entry's UTC date and its WUApiLib operation result code.
 */
using System;
using WUApiLib;

namespace PME.QueryManager.DataProviders.WuaDataProvider
{
   public struct UpdateHistoryRecord
   {
      public DateTime DateUtc;
      public OperationResultCode ResultCode;
   }
}
