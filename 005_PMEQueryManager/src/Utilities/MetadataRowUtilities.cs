/*
 * Extension helpers for `MetadataRow`. They pick a readable identifier for a row from its Kb, Guid
 * or Title field, and read typed values out of `row.Fields`. `GetFieldValue` reports missing
 * fields by throwing, by returning `default(T)` or by returning a supplied default, depending on
 * the overload and flag.
 */
using System;
using PME.Contracts.QueryManager;

namespace PME.QueryManager.Utilities
{
    public static class MetadataRowUtilities
    {
        /// <summary>
        /// Precedence is Kb, then Guid, then Title, then an empty string. A Kb of "5001234" gives
        /// "KB5001234". The `as string` check means a non-string Kb value is treated as empty, and
        /// the next field is tried.
        /// </summary>
        public static string ResolveMetadataRowIdentifier(this MetadataRow row)
        {
            if (row.Fields.ContainsKey(MetadataRowFieldName.Kb) && !string.IsNullOrEmpty(row.Fields[MetadataRowFieldName.Kb] as string))
            {
                return string.Format("KB{0}", row.Fields[MetadataRowFieldName.Kb]);
            }
            if (row.Fields.ContainsKey(MetadataRowFieldName.Guid) && !string.IsNullOrEmpty(row.Fields[MetadataRowFieldName.Guid] as string))
            {
                return row.Fields[MetadataRowFieldName.Guid] as string;
            }
            if (row.Fields.ContainsKey(MetadataRowFieldName.Title) && !string.IsNullOrEmpty(row.Fields[MetadataRowFieldName.Title] as string))
            {
                return row.Fields[MetadataRowFieldName.Title] as string;
            }
            return string.Empty;
        }

        /// <summary>
        /// Same fallbacks as `ResolveMetadataRowIdentifier` but with Guid tried first, so a row
        /// with both Guid and Kb yields the Guid.
        /// </summary>
        public static string ResolveMetadataRowIdentifierPreferGuid(this MetadataRow row)
        {
            if (row.Fields.ContainsKey(MetadataRowFieldName.Guid) && !string.IsNullOrEmpty(row.Fields[MetadataRowFieldName.Guid] as string))
            {
                return row.Fields[MetadataRowFieldName.Guid] as string;
            }
            if (row.Fields.ContainsKey(MetadataRowFieldName.Kb) && !string.IsNullOrEmpty(row.Fields[MetadataRowFieldName.Kb] as string))
            {
                return string.Format("KB{0}", row.Fields[MetadataRowFieldName.Kb]);
            }
            if (row.Fields.ContainsKey(MetadataRowFieldName.Title) && !string.IsNullOrEmpty(row.Fields[MetadataRowFieldName.Title] as string))
            {
                return row.Fields[MetadataRowFieldName.Title] as string;
            }
            return string.Empty;
        }

        public static string GetStringFieldValue(this MetadataRow row, string fieldName, bool throwExceptionIfMissing = true)
        {
            return GetFieldValue<string>(row, fieldName, throwExceptionIfMissing);
        }

        public static T GetFieldValue<T>(this MetadataRow row, string fieldName, bool throwExceptionIfMissing = true)
        {
            // A key that is present but holds null returns null for reference types. Casting that
            // null to a value type `T` throws `NullReferenceException`.
            if (row.Fields.ContainsKey(fieldName))
            {
                // The cast unboxes exactly, so a stored `int` read as `long` throws
                // `InvalidCastException`.
                return (T)row.Fields[fieldName];
            }

            if (throwExceptionIfMissing)
            {
                // The message names the field, the row's `Source` and its resolved identifier, to
                // locate the bad row.
                throw new MissingFieldException("Missing field '" + fieldName + "' for row[" + row.Source + "/" + ResolveMetadataRowIdentifier(row) + "]");
            }
            return default(T);
        }

        /// <summary>
        /// The field's value, or defaultValue when the row has no such field. The direct cast
        /// throws InvalidCastException if the stored type differs from T.
        /// </summary>
        public static T GetFieldValue<T>(this MetadataRow row, string fieldName, T defaultValue)
        {
            return row.Fields.ContainsKey(fieldName) ? (T)row.Fields[fieldName] : defaultValue;
        }
    }
}
