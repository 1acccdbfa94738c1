/*
 * Both constructors produce the same empty instance; requestParams is ignored.
 */
namespace PME.Contracts.QueryManager
{
    public class StopAllScansParameters 
    {
        public StopAllScansParameters()
        {
        }

        public StopAllScansParameters(object requestParams)
        {
        }
    }
}
