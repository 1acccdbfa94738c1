using System.IO;
using System.Text;
using Castle.Windsor;
using MspPlatform.Contracts.Logging;
using PME.Core.Logging;
using PME.QueryManager.WorkflowConfiguration;

namespace PME.Tests.QueryManager
{
    /// <summary>
    /// The real workflow configuration provider, reading the test's XML in place of the built-in
    /// configuration.
    /// </summary>
    internal class XmlWorkflowConfigurationProvider : WorkflowConfigurationProvider
    {
        private readonly string _xml;

        public XmlWorkflowConfigurationProvider(IWindsorContainer container, string xml)
            : base(container.Resolve<IMspLogT<MspLogTypePmeQueryManagerWorkflowConfiguration>>(), container)
        {
            _xml = xml;
        }

        protected override Stream GetDefaultConfiguration() => new MemoryStream(Encoding.UTF8.GetBytes(_xml));
    }
}
