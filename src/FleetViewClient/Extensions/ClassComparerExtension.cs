using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace FleetViewClient.Extensions
{
    /// <summary>Compares lists of rows by their values; the database Id, the lock flag and the time a row was read don't count.</summary>
    public class ClassComparerExtension
    {
        private static readonly string[] IGNORED_PROPERTIES = { "Id", "IsLocked", "timestamp" };

        public bool IsEquals<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            return Describe(first).SequenceEqual(Describe(second));
        }

        private static IEnumerable<string> Describe<T>(IEnumerable<T> items)
        {
            var properties = typeof(T).GetProperties().Where(p => !IGNORED_PROPERTIES.Contains(p.Name)).ToList();
            return items.Select(item => JsonConvert.SerializeObject(properties.Select(p => p.GetValue(item)))).OrderBy(s => s).ToList();
        }
    }
}
