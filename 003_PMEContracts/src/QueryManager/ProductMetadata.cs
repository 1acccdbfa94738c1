using System;
using System.Xml.Serialization;
using WUApiLib;

namespace PME.Contracts.QueryManager
{
    /// <summary>
    /// Information about Microsoft product to aid in filtering and unit tests.
    /// For some reason, that information is absent in ICategory.
    /// </summary>
    [Serializable]
    public class ProductMetadata
    {
        public ProductMetadata()
        {
        }

        /// <summary>
        /// Builds the whole parent chain recursively from the WUA category, so a deep hierarchy
        /// gives one object per level.
        /// </summary>
        public ProductMetadata(ICategory category)
        {
            Name = category.Name;
            Id = category.CategoryID;
            Parent = category.Parent != null
                         ? new ProductMetadata(category.Parent)
                         : null;
        }

        /// <summary>
        /// Products hierarchy name.
        /// </summary>
        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Microsoft's ID for Product.
        /// </summary>
        [XmlElement("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Hierarchy parent.
        /// </summary>
        [XmlElement("Parent")]
        public ProductMetadata Parent { get; set; }

        /// <summary>
        /// Compares Id and Name by ordinal, case-sensitive match, then recurses up the parent
        /// chain; two roots with no parent are equal. Object.Equals and GetHashCode are not
        /// overridden, so hash collections still use reference identity.
        /// </summary>
        public bool Equals(ProductMetadata pm)
        {
            if (pm == null)
            {
                return false;
            }

            if (string.CompareOrdinal(Id, pm.Id) != 0)
            {
                return false;
            }
            
            if (string.CompareOrdinal(Name, pm.Name) != 0)
            {
                return false;
            }
                
            if (Parent == null)
            {
                return pm.Parent == null;
            }

            return Parent.Equals(pm.Parent);
        }
    }
}
