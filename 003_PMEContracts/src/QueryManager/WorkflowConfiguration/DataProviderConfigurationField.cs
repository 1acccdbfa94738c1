/*
 * Three strings for one configured field: its name, its source and a static value.
 */
namespace PME.Contracts.QueryManager.WorkflowConfiguration
{
    public class DataProviderConfigurationField
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public string StaticValue { get; set; }
    }
}
