/*
 * Builds LINQ expression filters over a string chosen by a selector: SQL-LIKE patterns, their
 * negation, and a match on any of several substrings. GetLikeExpressions splits a pattern at '%'
 * or '*' into parts and turns each part into a StartsWith, Contains, EndsWith or Equals call via
 * BuildLikeExpression. Every built lambda reuses the selector's body and its single parameter, so
 * they can be chained with Where or merged into one body. ContainsAny builds its Contains calls
 * separately and joins them with Or into a single Where.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Meltavex.Utilities.Extensions.Linq
{
    public static class LinqExtensions
    {
        /// <summary>
        /// Both '%' and '*' act as the match-anything wildcard; wrapping one in brackets, as "[%]",
        /// makes it literal.
        /// </summary>
        public static readonly char[] LikeWildCards = new char[] { '%', '*' };

        /// <summary>
        /// Each part becomes its own Where, so all of them must hold. "ab%cd%ef" adds
        /// StartsWith("ab"), Contains("cd") and EndsWith("ef"); a null filter, or one made only of
        /// wildcards, leaves the source unfiltered.
        /// </summary>
        public static IQueryable<T> WhereLike<T>(this IQueryable<T> source, Expression<Func<T, string>> valueSelector, string filter)
        {
            var whereExpressions = GetLikeExpressions(valueSelector, filter);
            foreach (var expr in whereExpressions)
            {
                source = source.Where(expr);
            }

            return source;
        }

        public static IQueryable<T> WhereNotLike<T>(this IQueryable<T> source, Expression<Func<T, string>> valueSelector, string filter)
        {
            var whereExpressions = GetLikeExpressions(valueSelector, filter);
            if (whereExpressions.Count > 0)
            {
                // All bodies share the selector's parameter, so AndAlso can join them under the
                // first lambda's parameter list. The joined test is negated once, keeping rows
                // that fail the whole pattern rather than any single part.
                source = source.Where(whereExpressions.Aggregate((a, b) => Expression.Lambda<Func<T, bool>>(Expression.AndAlso(a.Body, b.Body), a.Parameters)).NegateExpression());
            }
            return source;
        }

        private static Expression<Func<T, bool>> NegateExpression<T>(this Expression<Func<T, bool>> expression)
        {
            // Single throws unless the lambda has exactly one parameter.
            ParameterExpression paramExpr = expression.Parameters.Single();
            return Expression.Lambda<Func<T, bool>>(Expression.Not(expression.Body), paramExpr);
        }
        private static List<Expression<Func<TElement, bool>>> GetLikeExpressions<TElement>(Expression<Func<TElement, string>> valueSelector, string filter)
        {
            if (valueSelector == null)
            {
                throw new ArgumentNullException(nameof(valueSelector));
            }

            var whereExpressions = new List<Expression<Func<TElement, bool>>>();

            if (filter == null)
            {
                return whereExpressions;
            }

            var substrings = new List<string>();

            // Parse out the substrings
            var buffer = new StringBuilder();
            for (var i = 0; i < filter.Length; i++)
            {
                var c = filter[i];
                // The check looks two characters ahead, so a bracketed wildcard is taken literally
                // and the index skips past the closing bracket. A bracket around anything else is
                // copied as ordinary text.
                if (c == '[' && i + 2 < filter.Length && filter[i + 2] == ']')
                {
                    // Check for wildcard escape
                    var next = filter[i + 1];
                    if (LikeWildCards.Contains(next))
                    {
                        // Add the LIKE character to the substring literally
                        buffer.Append(next);
                        i = i + 2;
                        continue;
                    }
                }
                if (LikeWildCards.Contains(c))
                {
                    substrings.Add(buffer.ToString());
                    buffer.Clear();
                }
                else
                {
                    buffer.Append(c);
                }
            }
            // The text after the last wildcard is always added, so n wildcards give n + 1 parts,
            // some possibly empty: "%x" gives "" and "x".
            substrings.Add(buffer.ToString());

            // Handle a simple equals case
            if (substrings.Count == 1)
            {
                whereExpressions.Add(BuildLikeExpression<TElement>(valueSelector, substrings[0], "Equals"));
                return whereExpressions;
            }

            // Build where expressions for the substrings
            for (var i = 0; i < substrings.Count; i++)
            {
                var s = substrings[i];
                // Empty parts add no condition, so "%x" yields only EndsWith("x") and "%" yields
                // none.
                if (s != null && s.Length > 0)
                {
                    // The first part anchors at the start and the last at the end; any parts
                    // between need only occur somewhere.
                    if (i == 0)
                    {
                        whereExpressions.Add(BuildLikeExpression<TElement>(valueSelector, s, "StartsWith"));
                    }
                    else if (i == substrings.Count - 1)
                    {
                        whereExpressions.Add(BuildLikeExpression<TElement>(valueSelector, s, "EndsWith"));
                    }
                    else
                    {
                        whereExpressions.Add(BuildLikeExpression<TElement>(valueSelector, s, "Contains"));
                    }
                }
            }
            return whereExpressions;
        }

        private static Expression<Func<TElement, bool>> BuildLikeExpression<TElement>(Expression<Func<TElement, string>> valueSelector, string filter, string methodName)
        {
            // value.Method(filter)
            var method = typeof(string).GetMethod(methodName, new Type[] { typeof(string) });
            // Using the selector's body inline puts the call in the same expression tree, so a
            // query provider can translate it as a whole.
            var call = Expression.Call(valueSelector.Body, method, Expression.Constant(filter));
            var param = valueSelector.Parameters.SingleOrDefault();

            return Expression.Lambda<Func<TElement, bool>>(call, param);
        }

        /// <summary>
        /// Checks each supplied filter for equivalence against the provided selector.
        /// Note:  If no filters are supplied to this method, the original source (not exactly a reference) is returned by this method.
        /// </summary>
        public static IQueryable<T> ContainsAny<T>(this IQueryable<T> source, Expression<Func<T, string>> valueSelector, string[] filters)
        {
            // Null or empty filters produce no call.
            List<MethodCallExpression> whereExpressions = GetContainsExpressionsForEachFilterString(valueSelector, filters);

            MethodCallExpression nextExpression = null;

            Expression orExpressionTree = null;
            foreach (var expr in whereExpressions)
            {

                // The first call is held until a second arrives. For calls e1, e2 and e3 the tree
                // grows as Or(e1, e2), then Or(Or(e1, e2), e3).
                if (nextExpression != null)
                {
                    if (orExpressionTree != null)
                    {
                        // Expression.Or on two bools is a logical or that evaluates both sides.
                        orExpressionTree = Expression.Or(orExpressionTree, expr);
                    }
                    else
                    {
                        orExpressionTree = Expression.Or(nextExpression, expr);
                    }
                }
                nextExpression = expr;
            }
            // With exactly one filter no Or is built, so that single call becomes the condition.
            if (orExpressionTree == null && nextExpression != null) //This makes sure that if there are filters to to used, then it applies a filter.
                orExpressionTree = nextExpression;

            if (orExpressionTree != null)
            {
                // The calls were built on the selector's body, so the selector's own parameter is
                // the one to bind here.
                var orExpression = Expression.Lambda<Func<T, bool>>(orExpressionTree, valueSelector.Parameters.SingleOrDefault());
                source = source.Where(orExpression);
            }

            return source;
        }

        private static List<MethodCallExpression> GetContainsExpressionsForEachFilterString<TElement>(Expression<Func<TElement, string>> valueSelector, string[] filters)
        {
            // This throws ArgumentNullException before ContainsAny reaches
            // valueSelector.Parameters.
            if (valueSelector == null)
            {
                throw new ArgumentNullException(nameof(valueSelector));
            }

            var whereExpressions = new List<MethodCallExpression>();

            if (filters == null)
            {
                return whereExpressions;
            }

            foreach (var filter in filters)
            {
                if (!String.IsNullOrEmpty(filter))
                {
                    // value.Method(filter)
                    var method = typeof(string).GetMethod("Contains", new Type[] { typeof(string) });
                    if (method != null)
                    {
                        var call = Expression.Call(valueSelector.Body, method, Expression.Constant(filter));
                        whereExpressions.Add(call);
                    }

                }
            }

            return whereExpressions;
        }
    }
}
