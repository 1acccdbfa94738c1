/*
 * Converts metadata rows into PerunPatchMetadata records. Adapt keeps only the rows whose data
 * provider type is one of three accepted strings, and GetPatches then passes each kept row, in
 * input order, to Convert. Convert reads most fields through the typed lookup helper, which falls
 * back to a default and logs when a value is missing or has the wrong type. Severity and restart
 * values become fixed display strings, products are copied recursively with their parent chain,
 * and a content hash is computed last. The injected logger is the only state the methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MspPlatform.Contracts.Logging;
using MspPlatform.Perun.PerunClient.Model;
using PME.Contracts.QueryManager;
using PME.Core;
using PME.Core.Utilities;
using PME.QueryManager.DataProviders.WuaDataProvider;

namespace PME.Adapter
{
	public class PerunAdapter
	{
		private readonly IMspLog _logger;
		/// <summary>
		/// Used only as the prefix of the warnings logged by the two restart helpers.
		/// </summary>
		private const string FullClassName = "PME.PerunClient.PerunAdapter";

		public PerunAdapter(IMspLog logger)
		{
			_logger = logger;
		}

		public IList<PerunPatchMetadata> Adapt(IEnumerable<MetadataRow> data)
		{
			// Null or empty input gives a new empty list, never null.
			if (data == null || !data.Any())
				return new List<PerunPatchMetadata>();

			var dataProviderTypesForPerun = new[]{"Wua", "DriverUpdate", "CumulativeUpdates"};
			// The match is exact and case-sensitive. A row with no provider type field, or with a
			// non-string value there, yields null and is dropped.
			var filteredData = data.Where(d => dataProviderTypesForPerun.Contains(GetDataProviderType(d))).ToList();

			return GetPatches(filteredData);
		}

		private List<PerunPatchMetadata> GetPatches(IEnumerable<MetadataRow> data)
		{
			var patches = new List<PerunPatchMetadata>();
			foreach (var row in data)
			{
				patches.Add(Convert(row));
			}
			return patches;
		}

		private PerunPatchMetadata Convert(MetadataRow dataRow)
		{
			var fields = dataRow.Fields;

			// Id reads the field directly with an "as" cast, so a non-string value becomes null
			// with no warning. Classification uses ToString, so it works whether the field holds a
			// Guid or a string.
			var patch = new PerunPatchMetadata
			{
				Id = fields[MetadataRowFieldName.Guid] as string,
				Title = GetFieldValue(dataRow, MetadataRowFieldName.Title, default(string)),
				Kb = GetFieldValue(dataRow, MetadataRowFieldName.Kb, default(string)),
				InfoUrl = GetFieldValue(dataRow, MetadataRowFieldName.Url, default(string)),
				Classification = GetGuidAsString(dataRow, MetadataRowFieldName.UpdateCategoryGuid)
			};

			Guid guid;
			// ClassificationMetadata is set only when the classification parses as a Guid and the
			// category lookup returns a match; otherwise it stays unset.
			if (Guid.TryParse(patch.Classification, out guid))
			{
				var updateCategory = WindowsUpdateCategory.GetByGuid(guid);
				if (updateCategory != null)
				{
					patch.ClassificationMetadata = new PerunClassificationMetadata
					{
						Id = updateCategory.Guid.ToString(),
						Title = updateCategory.DisplayName
					};
				}
			}

			patch.Severity = GetSeverity(dataRow);
			// A missing or null IsUninstallable counts as true.
			patch.IsUninstallable = GetFieldValue(dataRow, MetadataRowFieldName.IsUninstallable, defaultValue: true);
			patch.UninstallationNotes = GetFieldValue(dataRow, "UninstallationNotes", default(string));
			patch.Superseded = GetFieldValue(dataRow, "IsSuperseded", defaultValue: false);
			patch.RestartBehavior = GetRestartBehaviour(dataRow);
			patch.ProductsMetadata = GetProductsFromMetadataRow(dataRow);
			// Products holds at most one id, the Id of the first product.
			patch.Products = !patch.ProductsMetadata.Any() ? new List<string>() : new List<string>() { patch.ProductsMetadata.First().Id };

			// The type is checked before reading so that a missing or mistyped date logs one
			// warning that names the patch. PublishedDate then stays unset.
			if (!fields.ContainsKey("ReleaseDate") || !(fields["ReleaseDate"] is DateTime))
			{
				_logger.Warn($"Missing field 'ReleaseDate' for patch [{patch.Id}] {patch.Kb} {patch.Title}.");
			}
			else
			{
				var releaseDate = GetFieldValue(dataRow, "ReleaseDate", DateTime.MinValue);
				// SpecifyKind only relabels the value as UTC; it does not convert the time.
				patch.PublishedDate = DateTime.SpecifyKind(releaseDate, DateTimeKind.Utc);
			}

			patch.MayRequestUserInput = GetFieldValue(dataRow, "MayRequestUserInput", false);
			patch.MustBeInstalledExclusively = GetExclusiveInstall(dataRow);
			patch.SupersededUpdateIds = GetFieldValue(dataRow, "SupersededUpdateIDs", new List<string>());
			patch.SecurityBulletinId = GetFieldValue(dataRow, MetadataRowFieldName.BulletinId, string.Empty);
			patch.Description = GetFieldValue(dataRow, "Description", string.Empty);
			patch.Revision = GetFieldValue(dataRow, "Revision", string.Empty);
			patch.UninstallationBehavior = GetUninstallationRestartBehaviour(dataRow);
			patch.Eula = GetFieldValue(dataRow, "Eula", string.Empty);
			var hasher = new Hasher(_logger);
			// The hash is computed after every other property is set, so a property assigned after
			// this call would not affect it.
			patch.ContentHash = hasher.ComputeHash(patch, new[] { "contentHash", "ClassificationMetadata", "ProductsMetadata", "PublishedDate" });

			return patch;
		}

		/// <summary>
		/// Returns defaultValue in three cases: the key is absent (debug log), the value is null
		/// (no log), or the value is not a T (warning). For example, "IsSuperseded" stored as the
		/// string "true" with T as bool logs a warning and returns false.
		/// </summary>
		private T GetFieldValue<T>(MetadataRow row, string fieldName, T defaultValue)
		{
			var returnValue = defaultValue;
			if (row.Fields.ContainsKey(fieldName))
			{
				if (row.Fields[fieldName] != null)
				{
					// For value types, "is" needs the exact boxed type, so a boxed int does not
					// match when T is long.
					if (row.Fields[fieldName] is T)
					{
						returnValue = (T)row.Fields[fieldName];
					}
					else
					{
						_logger.Warn($"{row.Source} contains field \"{fieldName}\" which doesn't have the expected type {typeof(T).Name}");
					}
				}
			}
			else
			{
				_logger.Debug($"{row.Source} doesn't contain field \"{fieldName}\"");
			}
			return returnValue;
		}

		private string GetDataProviderType(MetadataRow row)
		{
			string dataProviderType = null;
			if (row.Fields.ContainsKey(MetadataRowFieldName.DataProviderType))
			{
				dataProviderType = row.Fields[MetadataRowFieldName.DataProviderType] as string;
			}
			return dataProviderType;
		}

		private string GetGuidAsString(MetadataRow metadataRow, string fieldName)
		{
			if (metadataRow.Fields.ContainsKey(fieldName) && metadataRow.Fields[fieldName] != null)
			{
				return metadataRow.Fields[fieldName].ToString();
			}
			return null;
		}

		private string GetSeverity(MetadataRow row)
		{
			var metadataRowSeverity = GetFieldValue(row, MetadataRowFieldName.Severity, default(string));

			if (!string.IsNullOrWhiteSpace(metadataRowSeverity))
			{
				// The value is lower-cased and trimmed first, so " CRITICAL " gives "Critical". An
				// empty, missing or unrecognised value gives "Unspecified".
				switch (metadataRowSeverity.ToLowerInvariant().Trim())
				{
					case "critical":
						return "Critical";
					case "important":
						return "Important";
					case "moderate":
						return "Moderate";
					case "low":
						return "Low";
				}
			}
			return "Unspecified";
		}

		private string GetRestartBehaviour(MetadataRow metadataRow)
		{
			var restartBehaviourFieldValueFromRow = GetFieldValue(metadataRow, "RestartBehaviour", default(string));
			if (!string.IsNullOrWhiteSpace(restartBehaviourFieldValueFromRow))
			{
				// Known values map to spaced display text. Unknown values are returned unchanged,
				// keeping their original case and whitespace. An empty or missing value logs a
				// warning and returns null.
				switch (restartBehaviourFieldValueFromRow.ToLowerInvariant().Trim())
				{
					case "canrequestreboot":
						return "Can Request Reboot";
					case "neverreboots":
						return "Never Reboots";
					case "alwaysrequiresreboot":
						return "Always Requires Reboot";
					default:
						return restartBehaviourFieldValueFromRow;
				}
			}
			var patchGuid = GetFieldValue(metadataRow, MetadataRowFieldName.Guid, default(string));
			_logger.Warn($"{FullClassName}.GetRestartBehaviour => empty 'Restart Behaviour' for patch [{patchGuid}]");
			return null;
		}

		private string GetUninstallationRestartBehaviour(MetadataRow metadataRow)
		{
			// This reads an installation-behaviour object rather than a string, and its values
			// carry an "irb" prefix. Otherwise it follows the same mapping and fallback rules as
			// GetRestartBehaviour.
			var installationBehavior = GetFieldValue(metadataRow, "UninstallationBehavior", default(WuaMetadataRowInstallationBehavior));
			if (installationBehavior != null && !string.IsNullOrEmpty(installationBehavior.RebootBehavior))
			{
				switch (installationBehavior.RebootBehavior.ToLowerInvariant().Trim())
				{
					case "irbcanrequestreboot":
						return "Can Request Reboot";
					case "irbneverreboots":
						return "Never Reboots";
					case "irbalwaysrequiresreboot":
						return "Always Requires Reboot";
					default:
						return installationBehavior.RebootBehavior;
				}
			}
			var patchGuid = GetFieldValue(metadataRow, MetadataRowFieldName.Guid, default(string));
			_logger.Warn($"{FullClassName}.GetRestartBehaviour => empty 'Uninstallation Restart Behaviour' for patch [{patchGuid}]");
			return null;
		}

		private IEnumerable<PerunProductMetadata> GetProductsFromMetadataRow(MetadataRow metadataRow)
		{
			if (!metadataRow.Fields.ContainsKey("Products"))
			{
				return Enumerable.Empty<PerunProductMetadata>();
			}

			// A Products value that is not a sequence of ProductMetadata also gives an empty
			// result, and nothing is logged.
			var productMetadataList = metadataRow.Fields["Products"] as IEnumerable<ProductMetadata>;
			if (productMetadataList == null)
			{
				return Enumerable.Empty<PerunProductMetadata>();
			}
			var products = new List<PerunProductMetadata>();
			foreach (var productMetadata in productMetadataList)
			{
				products.Add(GetPerunProductMetadata(productMetadata));
			}
			return products;
		}

		/// <summary>
		/// Recurses up the Parent chain until it reaches null, copying each level into a new object
		/// whose ParentId repeats its parent's Id.
		/// </summary>
		private PerunProductMetadata GetPerunProductMetadata(ProductMetadata productMetadata)
		{
			var retVal = new PerunProductMetadata()
			{
				Id = productMetadata.Id,
				Title = productMetadata.Name,
			};
			if (productMetadata.Parent != null)
			{
				retVal.ParentId = productMetadata.Parent.Id;
				retVal.Parent = GetPerunProductMetadata(productMetadata.Parent);
			}
			return retVal;
		}

		private bool GetExclusiveInstall(MetadataRow metadataRow)
		{
			var exclusiveInstallKeyExists = metadataRow.Fields.ContainsKey("ExclusiveInstall");
			// An absent key or a null value gives false. A non-bool value makes the cast throw.
			return exclusiveInstallKeyExists && (bool)(metadataRow.Fields["ExclusiveInstall"] ?? false);
		}
	}
}
