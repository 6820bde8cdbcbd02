/*
 * Holds individual operation sources in a dictionary keyed by a string that joins the qualifier's
 * category, subcategory and name with '~'. Lookups rebuild that key, and qualifier listings split
 * keys back into parts, which is why Add rejects any part containing the delimiter. Detail and
 * qualifier queries filter on category and subcategory only.
 */
using Meltavex.Diagnostics.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Diagnostics
{
    internal class IsolatedOperationStore : IOperationStateStoreEx
    {
        private const char _InternalDelimiter = '~';

        private readonly ConcurrentDictionary<string, IOperationStateSource> _sources
            = new ConcurrentDictionary<string, IOperationStateSource>();

        public void Add(IOperationStateSource source)
        {
            // A '~' inside a part would make Split in GetQualifier return more than three pieces
            // and misread the key. SubCategory alone may be null.
            if (source.Qualifier.Category.Contains(_InternalDelimiter)
                || (source.Qualifier.SubCategory != null && source.Qualifier.SubCategory.Contains(_InternalDelimiter))
                || source.Qualifier.Name.Contains(_InternalDelimiter))
            {
                throw new NotSupportedException(
                    $"Invalid character, {_InternalDelimiter} in Qualifier. That character is unsupported in a qualifier at this time.");
            }

            // A duplicate qualifier is ignored, and the first source is kept.
            _sources.TryAdd(GetKey(source.Qualifier), source);
        }

        public void Remove(IOperationStateSource source)
        {
            _sources.TryRemove(GetKey(source.Qualifier), out source);
        }

        /// <summary>
        /// Example: Category "Io", SubCategory null and Name "Read" give "Io~~Read", since null
        /// interpolates as empty text.
        /// </summary>
        private static string GetKey(OperationQualifier qualifier)
        {
            return $"{qualifier.Category}{_InternalDelimiter}{qualifier.SubCategory}{_InternalDelimiter}{qualifier.Name}";
        }

        /// <summary>
        /// Reverses GetKey: "Io~~Read" splits into "Io", "" and "Read", so a null SubCategory comes
        /// back as an empty string.
        /// </summary>
        private static OperationQualifier GetQualifier(string key)
        {
            var parms = key.Split(_InternalDelimiter);

            return new OperationQualifier
            {
                Category = parms[0],
                SubCategory = parms[1],
                Name = parms[2]
            };
        }

        OperationDetail IOperationStateStore.GetOperationDetail(OperationQualifier qualifier)
        {
            var key = GetKey(qualifier);

            if (_sources.TryGetValue(key, out IOperationStateSource source))
            {
                return source.GetDetail();
            }

            return null;
        }

        OperationDetail[] IOperationStateStore.GetOperationDetails(OperationFilter filter)
        {
            var providers = _sources.Values.ToArray().AsQueryable();

            if (filter.Category.HasValue())
            {
                // Category and subcategory compare under the current culture, ignoring case; a
                // blank filter part matches everything.
                providers = providers.Where(s => s.Qualifier.Category.Equals(filter.Category, StringComparison.CurrentCultureIgnoreCase));
            }

            if (filter.SubCategory.HasValue())
            {
                providers = providers.Where(s => string.Equals(s.Qualifier.SubCategory, filter.SubCategory, StringComparison.CurrentCultureIgnoreCase));
            }

            return providers.Select(s => s.GetDetail()).ToArray();
        }

        OperationQualifier[] IOperationStateStore.GetOperationQualifiers(OperationFilter filter)
        {
            // Qualifiers are built from the keys, ordered by the whole key string, so parsed
            // subcategories are never null here.
            IEnumerable<OperationQualifier> qualifiers = _sources.Keys.ToArray().OrderBy(k => k).Select(GetQualifier);

            if (filter.Category.HasValue())
            {
                qualifiers = qualifiers.Where(s => s.Category.Equals(filter.Category, StringComparison.CurrentCultureIgnoreCase));
            }

            if (filter.SubCategory.HasValue())
            {
                qualifiers = qualifiers.Where(s => s.SubCategory.Equals(filter.SubCategory, StringComparison.CurrentCultureIgnoreCase));
            }

            return qualifiers.ToArray();
        }

        string[] IOperationStateStore.GetSubCategories(string category)
        {
            // Unlike the other queries, category matching here is ordinal, ignoring case; the
            // subcategories are made distinct and sorted.
            return _sources.Values.ToArray().Where(s => s.Qualifier.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Qualifier.SubCategory).Distinct().OrderBy(s => s).ToArray();
        }

        string[] IOperationStateStore.GetCategories(bool includeJobs)
        {
            // Returns the distinct categories across all sources, sorted.
            return _sources.Values.ToArray().Select(s => s.Qualifier.Category).Distinct().OrderBy(s => s).ToArray();
        }

        bool IOperationStateStoreEx.HasInfoOnOperation(OperationQualifier qualifier)
        {
            return _sources.ContainsKey(GetKey(qualifier));
        }
    }
}
