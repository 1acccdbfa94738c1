/*
 * Supplies the appliance configuration and the working directory path.
 */
namespace PME.Contracts.Ncentral
{
    public interface IApplianceConfigProvider
    {
        ApplianceConfig GetConfig();
        string GetNcentralWorkingDir();
    }
}
