/*
 * Data provider output made of data, warnings and messages. The parameterless and one-argument
 * constructors fill the missing parts with empty sequences, so those paths never leave a null. The
 * three-argument constructor stores whatever it is given, null included.
 */
using System.Collections.Generic;
using System.Linq;

namespace PME.Contracts.QueryManager.DataProviders
{
    public class DataProviderResult
    {
        public IEnumerable<object> Data { get; set; }
        public IEnumerable<string> Warnings { get; set; }
        public IEnumerable<string> Messages { get; set; }

        public DataProviderResult()
            : this(Enumerable.Empty<object>(), Enumerable.Empty<string>(), Enumerable.Empty<string>())
        {
        }

        public DataProviderResult(IEnumerable<object> data)
            :this(data, Enumerable.Empty<string>(), Enumerable.Empty<string>())
        {
        }

        public DataProviderResult(IEnumerable<object> data, IEnumerable<string> warnings, IEnumerable<string> messages)
        {
            Data = data;
            Warnings = warnings;
            Messages = messages;
        }
    }
}
