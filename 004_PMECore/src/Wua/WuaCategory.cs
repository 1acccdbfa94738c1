namespace PME.Core.Wua
{
    /// <summary>
    /// A plain copy of a WUA category: its name, id, type (a CategoryType name) and parent.
    /// </summary>
    public class WuaCategory
    {
        public string Name { get; set; }

        public string CategoryId { get; set; }

        public string Type { get; set; }

        public WuaCategory Parent { get; set; }
    }
}
