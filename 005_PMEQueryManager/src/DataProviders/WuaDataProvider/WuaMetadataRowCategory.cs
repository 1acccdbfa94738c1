/*
 * Copies a WUApiLib ICategory into a WuaCategory subclass, adding Description and Order. The
 * parent chain is copied recursively, so a category three levels deep gives three nested objects,
 * and a null Parent ends the chain.
 */
using System;
using PME.Core.Wua;
using WUApiLib;

namespace PME.QueryManager.DataProviders.WuaDataProvider
{
    /// <summary>
    /// Inherits WuaCategory adding 2 more properties: Description, Order.
    /// </summary>
    public class WuaMetadataRowCategory : WuaCategory
    {
        public string Description { get; set; }

        public Int32 Order { get; set; }

        public WuaMetadataRowCategory() {}

        public WuaMetadataRowCategory(ICategory category)
        {
            Name = category.Name;
            CategoryId = category.CategoryID;
            Type = category.Type;
            Description = category.Description;
            Order = category.Order;
            if (category.Parent != null)
            {
                Parent = new WuaMetadataRowCategory(category.Parent);
            }
        }
    }
}
