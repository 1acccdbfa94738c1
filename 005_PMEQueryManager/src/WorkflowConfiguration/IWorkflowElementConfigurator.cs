/*
 * Applies the settings from an XML configuration node to a given workflow element.
 */
using System.Xml.Linq;
using PME.Contracts.QueryManager.WorkflowConfiguration;

namespace PME.QueryManager.WorkflowConfiguration
{
   interface IWorkflowElementConfigurator
   {
      void Configure(IWorkflowElement workflowElement, XElement node);
   }
}
