using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Linq;

namespace LANBERO.Data.Repository.Extensions
{
    public static class IQueryableExtensions
    {
        public static QueryCommand ToSql<TEntity>(this IQueryable<TEntity> query) where TEntity : class
        {
            // Executing the query only to get its enumerator, whose private fields hold the cached
            // command and query context; enumeration never starts, so no rows are read.
            var enumerator = query.Provider.Execute<IEnumerable<TEntity>>(query.Expression).GetEnumerator();
            var _relationalCommandCache = enumerator.Private("_relationalCommandCache");
            var _relationalQueryContext = enumerator.Private<RelationalQueryContext>("_relationalQueryContext");
            var _selectExpression = _relationalCommandCache.Private<SelectExpression>("_selectExpression");
            var _querySqlGeneratorFactory = _relationalCommandCache.Private<IQuerySqlGeneratorFactory>("_querySqlGeneratorFactory");
            var sqlGenerator = _querySqlGeneratorFactory.Create();
            // Parameter values shape the SQL (lists in IN, null checks, FromSql arguments), as they do for ToQueryString.
            _selectExpression = _relationalCommandCache.Private<RelationalParameterBasedSqlProcessor>("_relationalParameterBasedSqlProcessor")
                .Optimize(_selectExpression, _relationalQueryContext.ParameterValues, out _);
            var command = sqlGenerator.GetCommand(_selectExpression);
            var selectQuery = query.ToQueryString();
            // The statement's own FROM starts a line; DECLARE values, column names and the
            // indented lines of a subquery stand elsewhere.
            int index = selectQuery.IndexOf("\nFROM", System.StringComparison.Ordinal) + 1;
            string sql = selectQuery.Substring(index);

            string parameterString = string.Join(",", command.Parameters.Select(x => 
            {
                var typeMapping = x.Private<RelationalTypeMapping>($"<RelationalTypeMapping>k__BackingField");

                return $"@{x.InvariantName} {typeMapping?.StoreType}";
            }));
            // Built but not returned.
            string _parameters = string.Join(",", _relationalQueryContext.ParameterValues.Select(x => $"@{x.Key}={x.Value}"));

            var parameters = new List<SqlParameter>();
            foreach (var p in command.Parameters)
            {
                // A parameter with no captured value yields a default pair, so the SqlParameter
                // would get a null value; SQL Server takes DBNull for it, as for a null captured value.
                var value = _relationalQueryContext.ParameterValues.FirstOrDefault(x => x.Key == p.InvariantName);
                value = new KeyValuePair<string, object>(value.Key, value.Value ?? System.DBNull.Value);
                // FromSql arguments share one composite parameter: a sub-parameter, or the SqlParameter given, each.
                var subParameters = p.Private<IReadOnlyList<IRelationalParameter>>("<RelationalParameters>k__BackingField");
                if (subParameters != null)
                {
                    for (int i = 0; i < subParameters.Count; i++)
                    {
                        var argument = ((object[])value.Value)[i];
                        parameters.Add(argument as SqlParameter ?? new SqlParameter($"@{subParameters[i].InvariantName}", argument ?? System.DBNull.Value));
                    }
                    continue;
                }
                parameters.Add(new SqlParameter($"@{p.InvariantName}", value.Value));
            }

            return new QueryCommand
            {
                Sql = sql,
                Parameters = parameters
            };
        }
        /// <summary>
        /// Reads an instance non-public field by name; returns null if the object is null or the
        /// field does not exist, so a renamed field surfaces later as a null reference.
        /// </summary>
        private static object Private(this object obj, string privateField) =>
            obj?.GetType().GetField(privateField, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(obj);
        private static T Private<T>(this object obj, string privateField) =>
            (T)obj?.GetType().GetField(privateField, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(obj);
    }
    public class QueryCommand 
    {
        public List<SqlParameter> Parameters { get; set; }
        public string Sql { get; set; }
    }
}
