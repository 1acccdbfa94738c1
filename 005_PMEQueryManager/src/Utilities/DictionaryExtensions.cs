/*
 * Reflection-based conversion between objects, string-keyed dictionaries and lists of "key=value"
 * strings, plus debug logging of a dictionary. When building an object, keys are matched to public
 * property names with `Type.GetProperty`, which is case-sensitive. Keys with no matching property
 * are ignored, and values go through `Convert.ChangeType`. Going the other way, only public
 * instance properties declared on the object's own type are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MspPlatform.Contracts.Logging;

namespace PME.QueryManager.Utilities
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Converts the IDictionary to T type object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objectProperties"></param>
        /// <returns></returns>
        public static T ConvertToObject<T>(this IDictionary<string, object> objectProperties) where T : class, new()
        {
            T item = new T();
            Type type = item.GetType();

            if (objectProperties != null)
            {
                foreach (var kvp in objectProperties)
                {
                    // Case-sensitive: a key "name" does not set a property `Name`.
                    var pi = type.GetProperty(kvp.Key);

                    if (pi != null)
                    {
                        // The value must convert to the property type. "5" into an `int` works.
                        // "abc" into an `int` throws `FormatException`, and a null value for a
                        // value-type or `Nullable` property throws `InvalidCastException`.
                        var convertedValue = Convert.ChangeType(kvp.Value, pi.PropertyType);
                        pi.SetValue(item, convertedValue, null);
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Converts T type object to IDictionary object
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static IDictionary<string, object> ConvertToDictionary(this object obj)
        {
            // `DeclaredOnly` leaves out inherited properties, so a derived object yields only the
            // properties its own class declares.
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance;
            // using LINQ to Objects extension methods to implicitly create a Dictionary 
            return obj.GetType().GetProperties(flags)
                              .ToDictionary(x => x.Name, x => x.GetValue(obj, null));
        }


        /// <summary>
        /// Converts a list of Redneck (key-value) entries to an object of T type
        /// 
        /// NOTE: A key-value separator could be ':' or '='
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="keyValueList"></param>
        /// <param name="keyValueSeparator"></param>
        /// <returns></returns>
        public static T ConvertRedneckDictionaryToObject<T>(this IList<string> keyValueList, char keyValueSeparator = '=') where T : class, new()
        {
            var item = new T();
            var type = item.GetType();

            // A null list gives a new `T` with default property values, not null.
            if (keyValueList == null)
            {
                return item;
            }

            foreach (var keyValue in keyValueList)
            {
                // Entries with no separator, or with nothing after it, come back as (null, null)
                // and are skipped below. A null entry in the list throws inside `GetKeyValue`.
                var kv = GetKeyValue(keyValue, keyValueSeparator);
                var key = kv.Item1;
                var value = kv.Item2;

                if (String.IsNullOrEmpty(key) || value == null)
                {
                    continue;
                }

                var pi = type.GetProperty(key);

                if (pi != null)
                {
                    // Every value is a string here. For example, "Enabled=true" sets a `bool`
                    // property `Enabled` to true.
                    var convertedValue = Convert.ChangeType(value, pi.PropertyType);
                    pi.SetValue(item, convertedValue, null);
                }
            }

            return item;
        }

        public static IList<string> ConvertToRedneckDictionary(this IDictionary<string, object> dict, char keyValueSeparator = '=')
        {
            // A null value formats as nothing, giving "key=". `ConvertRedneckDictionaryToObject`
            // skips such an entry, because `GetKeyValue` rejects a trailing separator.
            return dict.Select(x => string.Format("{0}{1}{2}", x.Key, keyValueSeparator, x.Value)).ToList();
        }

        public static IList<string> ConvertToRedneckDictionary(this object obj)
        {
            // Both short overloads use "=" as a string separator and differ only in whether
            // null-valued properties are dropped.
            return ConvertToRedneckDictionary(obj, false, "=");
        }

        public static IList<string> ConvertToRedneckDictionary(this object obj, bool excludeNullValues)
        {
            return ConvertToRedneckDictionary(obj, excludeNullValues, "=");
        }

        public static IList<string> ConvertToRedneckDictionary(this object obj, bool excludeNullValues, string keyValueSeparator)
        {
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance;
            var properties = obj.GetType().GetProperties(flags).ToList();

            if (excludeNullValues)
            {
                // Each property is read once here and again when formatting, so getters run twice
                // when nulls are excluded.
                properties = properties.Where(p => p.GetValue(obj, null) != null).ToList();
            }

            // using LINQ to Objects extension methods to implicitly create a dictionary
            return properties.Select(x => string.Format("{0}{1}{2}", x.Name, keyValueSeparator, x.GetValue(obj, null))).ToList();
        }

        public static void Dump(this Dictionary<string, object> dict, IMspLog logger)
        {
            if (dict == null)
            {
                return;
            }
            // Delegates with no header, so only the entry lines are written.
            Dump(dict, logger, null);
        }

        public static void Dump(this Dictionary<string, object> dict, IMspLog logger, string header)
        {
            if (dict == null)
            {
                return;
            }

            if (header != null)
            {
                logger.Debug(header);
            }

            foreach (var k in dict.Keys)
            {
                // One Debug line per entry, tab-indented, as "key=value".
                logger.Debug(string.Format("\t{0}={1}", k, dict[k]));
            }
        }

        /// <summary>
        /// Splits at the first separator only, and needs the separator to be present and not the
        /// last character. "Name=a=b" gives ("Name", "a=b"), "=x" gives ("", "x"), and "Name=" or
        /// "Name" give (null, null).
        /// </summary>
        private static Tuple<string, string> GetKeyValue(string keyValueItem, char keyValueSeparator = '=')
        {
            var ix = keyValueItem.IndexOf(keyValueSeparator);

            if (ix != -1 && ix < (keyValueItem.Length - 1))
            {
                var key = keyValueItem.Substring(0, ix);
                // Length - 1 - ix is the count of characters after the separator. For "ab=cd", ix
                // is 2, so it takes 2 characters from index 3, giving "cd".
                var value = keyValueItem.Substring(ix + 1, keyValueItem.Length - 1 - ix);
                return new Tuple<string, string>(key, value);
            }

            return new Tuple<string, string>(null, null);
        }
    }
}
