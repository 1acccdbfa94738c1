/*
 * Category kinds with fixed values from 0 for Company to 3 for UpdateClassification.
 */
namespace PME.Core.Wua
{
    public enum CategoryType
    {
        Company = 0,
        ProductFamily = 1,
        Product = 2,
        UpdateClassification = 3
    }
}
