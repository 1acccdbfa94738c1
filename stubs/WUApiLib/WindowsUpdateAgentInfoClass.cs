// Stand-in for Windows' Update Agent API (WUApiLib): facts about the agent, read from the
// catalogue's AgentVersion attribute (default 10.0.19041.1).
namespace WUApiLib
{
    /// <summary>
    /// Tells the agent's version.
    /// </summary>
    public class WindowsUpdateAgentInfoClass
    {
        /// <summary>
        /// "ProductVersionString" gives the agent's version; any other name fails with E_INVALIDARG.
        /// </summary>
        public object GetInfo(object varInfoIdentifier)
        {
            if ((varInfoIdentifier as string) != "ProductVersionString")
            {
                throw WuaErrors.Create(WuaErrors.InvalidArgument);
            }
            return XmlValues.Text(Catalogue.Load(), "AgentVersion") ?? "10.0.19041.1";
        }
    }
}
