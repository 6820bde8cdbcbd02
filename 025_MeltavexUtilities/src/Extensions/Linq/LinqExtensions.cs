using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Meltavex.Utilities.Extensions.Linq {
    public static class LinqExtensions {
        public static readonly char[] LikeWildCards = new[] { '%', '*' };
        /// <summary>
        /// Linq to Sql doesn't support like, so we provide WhereLike using
        /// Equals, StartsWith, EndsWith and Contains.
        /// </summary>
        public static IQueryable<T> WhereLike<T>(this IQueryable<T> source,
            Expression<Func<T, string>> valueSelector, string filter) {
            // Each part becomes its own Where, so all parts must match.
            foreach (var filterExpression in ExtractFilterExpressions(valueSelector, filter)) {
                source = source.Where(filterExpression);
            }
            return source;
        }

        /// <summary>
        /// Extracts from the filter the individual filter expressions. For example *foofighter*bar*me*
        /// is split at the wildcards into the parts foofighter, bar and me. What is returned are the expressions in the 
        /// parameters. so in the previous example Contains<foofighter> && Contains<bar> && Contains<me>
        /// "foo*bar" should return StartsWith(foo) && EndsWith<bar>
        /// and a string like "%valsm%a" should be Contains(valsm) && EndsWith(a)
        /// and a filter like "[%]" becomes Equals(%)
        /// </summary>
        private static List<Expression<Func<T, bool>>> ExtractFilterExpressions<T>(
            Expression<Func<T, string>> selectorPredicate, string filter) {
            // Reports the public parameter name because callers only see WhereLike.
            if (selectorPredicate == null) throw new ArgumentNullException("valueSelector");

            var expressions = new List<Expression<Func<T, bool>>>();
            // A null filter adds no conditions, so the source comes back unfiltered.
            if (filter == null)
                return expressions;

            List<string> filterParts = new List<string>();

            var filterPart = new StringBuilder();
            for (int i = 0; i < filter.Length; i++) {
                char currentChar = filter[i];
                //If we have a wildcard of [%] it can be escaped. Also handle [*]
                if ((currentChar == '[') && (i + 2 < filter.Length) && (filter[i + 2] == ']')) {
                    char peekChar = filter[i + 1];
                    if (LikeWildCards.Contains(peekChar)) {
                        filterPart.Append(peekChar);
                        i = i + 2;
                        continue;
                    }
                } 
                if (LikeWildCards.Contains(currentChar)) {
                    // Each wildcard closes the current part, even if it is empty, so "*a" gives ""
                    // and "a".
                    filterParts.Add(filterPart.ToString());
                    filterPart.Clear();
                    continue;
                } else // just some text....
                    filterPart.Append(currentChar);
            }
            filterParts.Add(filterPart.ToString());

            // No wildcards at all means an exact match.
            if (filterParts.Count == 1) {
                expressions.Add(CreateFunctionExpression(selectorPredicate, filterParts[0], "Equals"));
                return expressions;
            }

            for (int i = 0; i < filterParts.Count; i++) {
                string f = filterParts[i];
                // Empty parts from leading, trailing or doubled wildcards add no condition, so "*"
                // alone matches everything.
                if (string.IsNullOrEmpty(f)) continue;

                // "ab*" puts "ab" first with "" last, giving StartsWith(ab) only.
                if (i == 0) { // starts with
                    expressions.Add(CreateFunctionExpression(selectorPredicate, f, "StartsWith"));
                } else if (i == filterParts.Count - 1) { // ends with
                    expressions.Add(CreateFunctionExpression(selectorPredicate, f, "EndsWith"));
                } else { // contains
                    expressions.Add(CreateFunctionExpression(selectorPredicate, f, "Contains"));
                }
            }
            return expressions;
        }

        /// <summary>
        /// Builds a lambda that calls the named string method on the selector's body, reusing the
        /// selector's parameter.
        /// </summary>
        private static Expression<Func<T, bool>> CreateFunctionExpression<T>(Expression<Func<T, string>> selectorPredicate, string filter, string methodName) {                      
            Type type = typeof(string);

            // Picks the overload that takes one string argument.
            MethodInfo method = type.GetMethod(methodName, new[] { typeof(string) });

            MethodCallExpression methodCall = Expression.Call(
                                            selectorPredicate.Body,
                                            method,
                                            Expression.Constant(filter));

            var parameter = selectorPredicate.Parameters.SingleOrDefault();

            return Expression.Lambda<Func<T, bool>>(methodCall, parameter);                
        }
    }
}
