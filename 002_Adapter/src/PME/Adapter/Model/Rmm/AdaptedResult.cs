/*
 * Internal class holding only a file name, with no other members.
 */
using PME.Contracts.QueryManager;

namespace PME.Adapter.Model.Rmm
{
    class AdaptedResult
    {
        public string FileName { get; set; }
    }
}
