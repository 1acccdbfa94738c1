// Replacement of the maker's configuration store base (MspPlatform.Common.Configuration.AbstractConfigProvider<T>):
// keeps one T as an XML file (XmlSerializer) named GetFileName() in the subclass's StorePath, with
// the root element XmlRootName. A missing file reads as a new T. Reads no settings.
using System;
using System.IO;
using System.Xml.Serialization;
using MspPlatform.Common.Utility;
using MspPlatform.Contracts.Logging;

namespace MspPlatform.Common.Configuration
{
    public abstract class AbstractConfigProvider<T>
    {
        /// <summary>
        /// One lock for each stored type, so that a read never sees half a write.
        /// </summary>
        private static readonly object FileLock = new object();

        private readonly string _identifier;

        protected IMspLog _logger;

        protected AbstractConfigProvider(IMspLog logger) : this(logger, null)
        {
        }

        /// <summary>
        /// The identifier tells apart stores of the same type: it goes into the default file name.
        /// </summary>
        protected AbstractConfigProvider(IMspLog logger, string identifier)
        {
            _logger = logger;
            _identifier = identifier;
        }

        /// <summary>
        /// The folder that holds the file.
        /// </summary>
        protected abstract string StorePath { get; }

        /// <summary>
        /// The root element of the file; the name of T by default.
        /// </summary>
        protected virtual string XmlRootName => typeof(T).Name;

        /// <summary>
        /// The name of T plus ".xml" (PmeConfig gives "PmeConfig.xml"), or with an identifier the
        /// name of T, "_", the identifier and ".xml".
        /// </summary>
        protected virtual string GetFileName() =>
            string.IsNullOrEmpty(_identifier) ? typeof(T).Name + ".xml" : $"{typeof(T).Name}_{_identifier}.xml";

        /// <summary>
        /// The stored T; a new T when there is no file yet.
        /// </summary>
        public virtual T ReadConfiguration()
        {
            var file = FilePath;
            lock (FileLock)
            {
                if (!File.Exists(file))
                {
                    _logger.Debug($"{GetType().FullName}.ReadConfiguration => no file {file}, using defaults");
                    return (T)Activator.CreateInstance(typeof(T));
                }
                using (var stream = File.OpenRead(file))
                {
                    return (T)Serializer.Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Writes the T to the file, creating the folder when needed.
        /// </summary>
        public void SaveConfiguration(T configuration)
        {
            var file = FilePath;
            using (var buffer = new MemoryStream())
            {
                Serializer.Serialize(buffer, configuration);
                lock (FileLock)
                {
                    Directory.CreateDirectory(StorePath);
                    File.WriteAllBytes(file, buffer.ToArray());
                }
            }
        }

        /// <summary>
        /// True when the file exists.
        /// </summary>
        public bool StoreExists() => File.Exists(FilePath);

        private string FilePath => Path.Combine(StorePath, GetFileName());

        private XmlSerializer Serializer => XmlSerializerStore.Get(typeof(T), new XmlRootAttribute(XmlRootName));
    }
}
