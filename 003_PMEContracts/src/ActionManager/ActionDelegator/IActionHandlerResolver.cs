/*
 * Contracts for choosing the handler for one action with its metadata, and for supplying the
 * resolver's configuration as an XML document.
 */
using System.Xml.Linq;
using PME.Contracts.ActionManager.ActionHandlers;

namespace PME.Contracts.ActionManager.ActionDelegator 
{
    public interface IActionHandlerResolver
    {
        IActionHandler Resolve(ActionWithMetadata actionWithMetadata);
    }

    public interface IActionHandlerResolverConfigurationProvider
    {
        XDocument GetConfiguration();
    }
}
