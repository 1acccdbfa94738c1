// Stand-in for Windows' Update Agent API (WUApiLib): a category of the catalogue (company,
// product family, product, classification), implementing PME.Contracts' WUApiLib.ICategory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// A category of the catalogue's Categories section.
    /// </summary>
    internal class Category : ICategory
    {
        private readonly IDictionary<string, Category> _all;
        private readonly string _parentId;

        private Category(XElement e, IDictionary<string, Category> all)
        {
            _all = all;
            _parentId = XmlValues.Text(e, "Parent");
            CategoryID = XmlValues.Text(e, "CategoryID");
            Name = XmlValues.Text(e, "Name");
            Description = XmlValues.Text(e, "Description");
            Order = XmlValues.Number(e, "Order", 0);
            Type = XmlValues.Text(e, "Type");
        }

        /// <summary>
        /// The catalogue's categories by id.
        /// </summary>
        internal static IDictionary<string, Category> ReadAll(XElement root)
        {
            var all = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in root.Elements("Categories").Elements("Category").Select(e => new Category(e, all)))
            {
                all[category.CategoryID] = category;
            }
            return all;
        }

        /// <summary>
        /// The category with that id; one that carries only the id when the catalogue lacks it.
        /// </summary>
        internal static Category Find(IDictionary<string, Category> all, string id)
        {
            return all.TryGetValue(id, out var category) ? category : new Category(new XElement("Category", new XAttribute("CategoryID", id)), all);
        }

        public string Name { get; }
        public string CategoryID { get; }
        public string Description { get; }
        public int Order { get; }

        /// <summary>
        /// The category named by the Parent attribute, or null.
        /// </summary>
        public ICategory Parent => _parentId != null && _all.TryGetValue(_parentId, out var parent) ? parent : null;

        public string Type { get; }
    }
}
