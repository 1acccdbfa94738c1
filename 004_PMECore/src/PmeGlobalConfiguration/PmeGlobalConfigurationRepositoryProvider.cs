/*
 * Loads the global PME configuration from the configuration repository file, which is parsed as
 * JSON rather than XML. The parsing override wraps the single deserialized object in a one-item
 * list to fit the base provider's sequence contract. GetData unwraps that list and falls back to
 * an empty PmeGlobalConfiguration when the data is missing or any error occurs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MspPlatform.Contracts.Common.Utility;
using MspPlatform.Contracts.Logging;
using Newtonsoft.Json;
using System.Linq;
using PME.Core.RepositoryProviders;


namespace PME.Core.PmeGlobalConfiguration
{
	public class PmeGlobalConfigurationRepositoryProvider : AbstractRepositoryProvider<IPmeGlobalConfiguration>, IPmeGlobalConfigurationRepositoryProvider
	{
		private readonly string ClassName = "PmeGlobalConfigurationRepositoryProvider";
		public PmeGlobalConfigurationRepositoryProvider(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility) : base(logger, downloadUtility, fileIoUtility)
		{}

		protected override string RepositoryGuid => RepositoryGuids.PmeConfiguration;

		protected override string InnerFileName => "pmeConfiguration";

		/// <summary>
		/// Empty because the JSON override below ignores its xmlRoot argument.
		/// </summary>
		protected override string XmlRoot => string.Empty;

		protected override IEnumerable<IPmeGlobalConfiguration> ExtractMetadataFromStream(Stream stream, string xmlRoot)
		{
			using (var reader = new StreamReader(stream))
			{
				// The whole stream is read as one document; a JSON null yields a null element,
				// which GetData replaces.
				var metadataObj = JsonConvert.DeserializeObject<PmeGlobalConfiguration>(reader.ReadToEnd());

				// return single object as a list to have consistent signature with AbstractRepositoryProvider.
				return new List<PmeGlobalConfiguration>{ metadataObj };
			}
		}

		public IPmeGlobalConfiguration GetData()
		{
			try
			{
				// No items, or JSON that deserializes to null, give the empty configuration too.
				return base.GetData().FirstOrDefault() ?? new PmeGlobalConfiguration();
			}
			catch (Exception ex)
			{
				_logger.Error(ClassName + ".GetData => Error when reading data from " + InnerFileName + " file: " + ex.Message, ex);
				return new PmeGlobalConfiguration();
			}
		}
	}
}
