// Replacement of the maker's serializer cache (MspPlatform.Common.Utility.XmlSerializerStore): one
// XmlSerializer per type and root element, since each XmlSerializer built with a root attribute
// generates an assembly that is never unloaded. Reads no settings.
using System;
using System.Collections.Concurrent;
using System.Xml.Serialization;

namespace MspPlatform.Common.Utility
{
    public static class XmlSerializerStore
    {
        private static readonly ConcurrentDictionary<string, XmlSerializer> Serializers = new ConcurrentDictionary<string, XmlSerializer>();

        /// <summary>
        /// The serializer of the type with the given root element, built on first use.
        /// </summary>
        public static XmlSerializer Get(Type type, XmlRootAttribute root) =>
            Serializers.GetOrAdd($"{type.AssemblyQualifiedName}|{root.ElementName}|{root.Namespace}", _ => new XmlSerializer(type, root));
    }
}
