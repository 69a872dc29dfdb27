/*
 * Provides a generic table gateway for T1 values. The table name is the English plural of T1's
 * short type name, optionally preceded by Prefix and an underscore, and the column list is read by
 * reflection from T1's public properties. Reads build a SELECT from GetSelectSQLColumns, attach
 * any parameters from GetSelectColumnsParameter, and turn each record into T1 through the abstract
 * ToEntity; DefaultOrderBys fills in when the caller gives no ordering. Writes choose their
 * columns from the AddableAttribute, IdentityAttribute, EditableAttribute and BitFlagsAttribute
 * markers and bind every value as a command parameter. Every operation passes a lambda and an
 * operation label to the inherited DbExecute, and fills the command that DbExecute hands to that
 * lambda.
 */
using System;
using System.Linq;
using System.Data;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Design.PluralizationServices;
using System.Globalization;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Reflection;

namespace CALVATIA.ServiceModel
{
    /// <summary>
    /// T1 needs a parameterless constructor because the static initialiser builds one instance to
    /// read its KeyFeildName. The static fields below are computed once per closed pair of type
    /// arguments, so each T1/T2 combination has its own table name and key name.
    /// </summary>
    public abstract class EntityDbModel<T1, T2> : DbModel where T1 : IUniqueEntity<T2>, new()
    {
        /// <summary>
        /// Passed to every PluralizationService.CreateService call, so table names are built with
        /// English rules whatever the current thread culture is.
        /// </summary>
        protected static CultureInfo USCultureInfo = CultureInfo.ReadOnly(new CultureInfo("en-US"));
        /// <summary>
        /// Properties carrying this attribute are left out of SELECT column lists and out of the
        /// property-name lookups in the finder, count, aggregate and statistics methods.
        /// </summary>
        protected static readonly Type NotMappedAttributeType = typeof(NotMappedAttribute);
        /// <summary>
        /// Takes the last dot-separated part of T1's full name and pluralizes it, so a type
        /// A.B.Order gives Orders. Every SQL statement here reaches this through GetPluralizedName
        /// or GetPluralizedNameWithPrefix.
        /// </summary>
        private static readonly string _Name = PluralizationService.CreateService(USCultureInfo).Pluralize(typeof(T1).FullName.Split('.').Last());
        /// <summary>
        /// Read from a throwaway T1 instance at type initialisation. It names the property and
        /// column used as the key in Find, Exsits, Update and Delete, and the property read from
        /// referenced objects when inserting.
        /// </summary>
        protected static readonly string KeyName = new T1().KeyFeildName;
        /// <summary>
        /// Cached Type of T1 for the reflection lookups done in every method.
        /// </summary>
        protected static readonly Type T1Type = typeof(T1);
        /// <summary>
        /// Prefix stays null here, so statements target the unprefixed table until Prefix is set.
        /// </summary>
        public EntityDbModel()
        {
        }
        public EntityDbModel(IDbConnection connection) : base(connection)
        {
        }
        /// <summary>
        /// Sets Prefix, so every statement of this instance targets the prefixed table.
        /// </summary>
        public EntityDbModel(IDbConnection connection, string prefix) : base(connection)
        {
            Prefix = prefix;
        }
        /// <summary>
        /// Null or empty means no prefix. Changing it later redirects all following statements of
        /// this instance to the other table.
        /// </summary>
        public string Prefix { get; set; }
        /// <summary>
        /// With Prefix app and T1 named Order this returns app_Orders; with no Prefix it returns
        /// Orders.
        /// </summary>
        public string GetPluralizedName()
        {
            if(string.IsNullOrEmpty(Prefix))
            {
                return _Name;
            }
            return Prefix + "_" + _Name;
        }

        /// <summary>
        /// Static counterpart of GetPluralizedName for callers without an instance. It gives the
        /// same result an instance with that Prefix would.
        /// </summary>
        public static string GetPluralizedNameWithPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return _Name;
            }
            return prefix + "_" + _Name;
        }

        /// <summary>
        /// Pluralizes an arbitrary word with the same English rules, creating a new pluralization
        /// service on each call.
        /// </summary>
        public static string GetPluralizedName(string value)
        {
            return PluralizationService.CreateService(USCultureInfo).Pluralize(value);
        }

        /// <summary>
        /// Applies the same prefix rule as the instance method to any word: value Category with
        /// prefix app gives app_Categories.
        /// </summary>
        public static string GetPluralizedName(string value, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return PluralizationService.CreateService(USCultureInfo).Pluralize(value);
            }
            return prefix + "_" + PluralizationService.CreateService(USCultureInfo).Pluralize(value);
        }

        /// <summary>
        /// Lists the distinct values of one column in ascending order, since grouping on the single
        /// selected column folds equal values into one row.
        /// </summary>
        public virtual IEnumerable<T3> GroupBy<T3>(string propertyName)
        {
            return DbExecute(cmd =>
            {
                // The escaped name is used in all three clauses. The raw name is kept for
                // GetOrdinal, which looks the column up by the name the reader reports.
                string sqlescapedPropertyName = propertyName.SqlEscape();
                cmd.CommandText = "SELECT " + sqlescapedPropertyName + " FROM " + GetPluralizedName() + " GROUP BY " + sqlescapedPropertyName + " ORDER BY " + sqlescapedPropertyName;
                // -1 means the ordinal has not been looked up yet. It is found on the first record
                // and reused for the rest, because every record of one result has the same
                // columns.
                int index = -1;
                return cmd.EnumerateRecords(r =>
                {
                    if (index == -1)
                    {
                        index = r.GetOrdinal(propertyName);
                    }
                    return r.GetValueOrDefault<T3>(index);
                });
            }, "GroupBy");
        }

        /// <summary>
        /// Maps one result record to T1. The record holds the columns GetSelectSQLColumns chose, or
        /// whatever an ExecuteQuery caller selected, so an implementation has to cope with the
        /// columns of both.
        /// </summary>
        protected abstract T1 ToEntity(IDataRecord record);
        /// <summary>
        /// Builds the SELECT list from T1's public properties that have no NotMappedAttribute and
        /// whose type is a value type, string or enum; other reference-type properties are not
        /// selected. A positive top adds TOP(top), so 5 gives SELECT TOP(5), while zero or a
        /// negative value selects every row. Subclasses can override this to change the column
        /// list.
        /// </summary>
        protected virtual string GetSelectSQLColumns(int top = 0)
        {
            // Initial capacity only; the builder grows past it for wide types.
            StringBuilder select = new StringBuilder(5000);
            if (top > 0)
            {
                select.Append("SELECT TOP(" + top + ") ");
            }
            else
            {
                select.Append("SELECT ");
            }
            // Properties come in the order reflection returns them, and that order sets the column
            // order of the SELECT.
            PropertyInfo[] propertyInfos = T1Type.GetProperties();
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                if (ignores == null || ignores.Length == 0)
                {
                    if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                    {
                        select.Append(propertyInfo.Name.SqlEscape()).Append(", ");

                    }
                }
            }
            // Cuts the trailing comma and space left by the last column, then appends the table.
            // For example, properties Id and Name on Order give SELECT, the escaped Id and Name,
            // then FROM Orders.
            return select.ToString(0, select.Length - 2) + " FROM " + GetPluralizedName();
        }

        /// <summary>
        /// Returns null here. An override supplies parameters that every SELECT built from
        /// GetSelectSQLColumns receives, so placeholders an overridden column list adds get their
        /// values.
        /// </summary>
        protected virtual QueryParameter[] GetSelectColumnsParameter()
        {
            return null;
        }

        /// <summary>
        /// Returns every row, ordered by the given OrderBy items or by DefaultOrderBys when none
        /// are given; a null array counts as none.
        /// </summary>
        public virtual IEnumerable<T1> All(params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                OrderBy[] targetOrderBys = orderBys == null || orderBys.Length == 0 ? DefaultOrderBys : orderBys;
                // Each OrderBy's ToString text goes into the clause as given, joined by commas, so
                // two items give ORDER BY followed by both in order of priority.
                string order = string.Join(", ", targetOrderBys.Select(a => a.ToString()));
                cmd.CommandText = GetSelectSQLColumns() + " ORDER BY " + order;
                // The select-column parameters are bound after the command text is set, through
                // AddParameter.
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                return cmd.EnumerateRecords(ToEntity);
            }, "All");
        }

        /// <summary>
        /// Works like the All above but limits the result with TOP(top); a top of 0 or below
        /// returns every row.
        /// </summary>
        public virtual IEnumerable<T1> All(int top, params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                OrderBy[] targetOrderBys = orderBys == null || orderBys.Length == 0 ? DefaultOrderBys : orderBys;
                string order = string.Join(", ", targetOrderBys.Select(a => a.ToString()));
                cmd.CommandText = GetSelectSQLColumns(top) + " ORDER BY " + order;
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                return cmd.EnumerateRecords(ToEntity);
            }, "All");
        }

        /// <summary>
        /// Returns rows whose column equals value. propertyName is matched case-sensitively against
        /// the mapped scalar properties of T1, so Id does not match ID.
        /// </summary>
        public virtual IEnumerable<T1> FindAll<T3>(string propertyName, T3 value, params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                string condition = "";
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == propertyName)
                            {
                                // A null value, or DBNull, becomes IS NULL with no parameter,
                                // because a comparison with NULL using = never matches in SQL.
                                if (value == null || value.Equals(System.DBNull.Value))
                                {
                                    condition = propertyInfo.Name.SqlEscape() + " IS NULL";
                                }
                                else
                                {
                                    condition = propertyInfo.Name.SqlEscape() + "=@" + propertyInfo.Name;
                                    // The parameter type comes from the property's type, not from
                                    // T3, so value is sent with the column's own type mapping.
                                    cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, propertyInfo.PropertyType.ToDbType(), value));
                                }
                            }
                        }
                    }
                }
                // When no mapped scalar property had that name, the result is empty and no SQL is
                // sent.
                if (string.IsNullOrEmpty(condition))
                {
                    return Enumerable.Empty<T1>();
                }

                OrderBy[] targetOrderBys = orderBys == null || orderBys.Length == 0 ? DefaultOrderBys : orderBys;
                string order = string.Join(", ", targetOrderBys.Select(a => a.ToString()));
                cmd.CommandText = GetSelectSQLColumns() + " WHERE " + condition + " ORDER BY " + order;
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                return cmd.EnumerateRecords(ToEntity);
            }, "FindAll");
        }

        /// <summary>
        /// Uses the text of query.ToString() as the WHERE clause. An empty condition yields an
        /// empty result rather than every row, unlike Count(QueryBase).
        /// </summary>
        public virtual IEnumerable<T1> FindAll(QueryBase query, params OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string condition = query.ToString();
                if(string.IsNullOrEmpty(condition))
                {
                    return Enumerable.Empty<T1>();
                }
                condition = " WHERE " + condition;
                string order = "";
                // Supplied orderings replace DefaultOrderBys entirely; they are not appended to
                // them.
                if (orderBys != null && orderBys.Length > 0)
                {
                    order = " ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                }
                else
                {
                    order = " ORDER BY " + string.Join(",", this.DefaultOrderBys.Select(o => o.ToString()));
                }
                string sql = GetSelectSQLColumns() + condition + order;
                cmd.CommandText = sql;
                // A query parameter is skipped when the command already holds a parameter called @
                // plus that name.
                foreach (QueryParameter parameter in query.GetParameters())
                {
                    if(cmd.Parameters.IndexOf("@" + parameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(parameter.Name, parameter.DbType, parameter.Value));
                    }
                }
                // Select-column parameters are added after the query's parameters, through
                // AddParameter.
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                return cmd.EnumerateRecords(ToEntity);
            }, "FindAll");
        }

        /// <summary>
        /// Returns one page of all rows together with the table's total row count.
        /// </summary>
        public virtual SearchedItems<T1> All(int offset, int limit, OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string order = "";
                if (orderBys != null && orderBys.Length > 0)
                {
                    order = " ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                }
                else
                {
                    order = " ORDER BY " + string.Join(",", this.DefaultOrderBys.Select(o => o.ToString()));
                }
                string sql = GetSelectSQLColumns() + order;
                // Paging is added when offset is positive or limit is zero or more, so offset 0
                // with limit -1 returns all rows. Offset 20 with limit 10 adds OFFSET and FETCH
                // NEXT and returns rows 21 to 30 in the chosen order. Offset 20 with limit -1
                // skips 20 rows and returns the rest. OFFSET is accepted because an ORDER BY is
                // always present.
                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));
                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }
                cmd.CommandText = sql;
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                // ToArray reads the page before Count() runs its own statement. Count holds the
                // whole table's row count, not the page size, and Offset echoes the request.
                SearchedItems<T1> items = new SearchedItems<T1>(cmd.EnumerateRecords(ToEntity).ToArray()) { Count = Count(), Offset = offset };
                // Limit reports how many rows came back, which can be fewer than requested on the
                // last page: offset 20 with limit 10 over 25 rows gives Limit 5.
                items.Limit = items.Items.Length;

                return items;
            }, "All");
        }

        /// <summary>
        /// Returns a page of rows matching query together with the number of all matching rows. An
        /// empty condition returns an empty page with count 0 and sends no SQL.
        /// </summary>
        public virtual SearchedItems<T1> Search(int offset, int limit, QueryBase query, OrderBy[] orderBys)
        {
            return DbExecute(cmd =>
            {
                string condition = query.ToString();
                if (string.IsNullOrEmpty(condition))
                {
                    return new SearchedItems<T1>(new T1[0], 0L, offset, 0);
                }
                condition = " WHERE " + condition;
                string order = "";
                if (orderBys != null && orderBys.Length > 0)
                {
                    order = " ORDER BY " + string.Join(",", orderBys.Select(o => o.ToString()));
                }
                else
                {
                    order = " ORDER BY " + string.Join(",", this.DefaultOrderBys.Select(o => o.ToString()));
                }
                string sql = GetSelectSQLColumns() + condition + order;
                // Same paging rules as the paged All: offset above 0 or limit of 0 or more adds
                // OFFSET, and only a limit of 0 or more adds FETCH NEXT.
                if (offset > 0 || limit > -1)
                {
                    sql += " OFFSET @offset ROWS";
                    cmd.Parameters.Add(cmd.CreateParameter("offset", DbType.Int32, offset));
                    if (limit > -1)
                    {
                        sql += " FETCH NEXT @limit ROWS ONLY";
                        cmd.Parameters.Add(cmd.CreateParameter("limit", DbType.Int32, limit));
                    }
                }
                cmd.CommandText = sql;
                foreach (QueryParameter parameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + parameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(parameter.Name, parameter.DbType, parameter.Value));
                    }
                }
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                // The page is read into an array first, so the same command can be reused for the
                // count.
                SearchedItems<T1> items = new SearchedItems<T1>(cmd.EnumerateRecords(ToEntity).ToArray());
                // Reuses the command, which keeps the query's parameters that the WHERE clause
                // still needs. The offset and limit parameters stay attached, but the count text
                // does not refer to them.
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + condition;
                object count = cmd.ExecuteScalar();
                // The unboxing expects COUNT(*) to come back as a boxed int; a null result counts
                // as 0.
                items.Count = count == null ? 0 : (int)count;
                items.Offset = offset;
                items.Limit = items.Items.Length;
                return items;
            }, "Search");
        }

        /// <summary>
        /// Counts rows per value of a date column, optionally filtered by query, and yields records
        /// with Date and Count columns ordered by date.
        /// </summary>
        public IEnumerable<StatisticalData> Statistics(string datePropertyName, string groupPropertyName, QueryBase query)
        {
            return DbExecute(cmd => 
            {
                // If either name is missing, the result is empty and no SQL is sent.
                if(string.IsNullOrEmpty(datePropertyName) || string.IsNullOrEmpty(groupPropertyName))
                {
                    return Enumerable.Empty<StatisticalData>();
                }
                string condition = "";
                if(query != null)
                {
                    condition = query.ToString();
                }
                string groupField = "";
                string dateField = "";
                // Both names are looked up among the mapped scalar properties, each matched
                // case-sensitively, and the matches are escaped for the SQL.
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == groupPropertyName)
                            {
                                groupField = propertyInfo.Name.SqlEscape();
                            }
                            if (propertyInfo.Name == datePropertyName)
                            {
                                dateField = propertyInfo.Name.SqlEscape();
                            }
                        }
                    }
                }
                // count(groupField) follows SQL COUNT rules, so within each date only rows whose
                // group column is not null are counted.
                string sql = "SELECT " + dateField + " AS " + "Date".SqlEscape() + ", count(" + groupField + ") AS Count FROM " + this.GetPluralizedName();
                if(!string.IsNullOrEmpty(condition))
                {
                    sql += " WHERE " + condition;
                    // Query parameters are bound only when a condition was added, skipping names
                    // the command already holds.
                    foreach (QueryParameter parameter in query.GetParameters())
                    {
                        if (cmd.Parameters.IndexOf("@" + parameter.Name) == -1)
                        {
                            cmd.Parameters.Add(cmd.CreateParameter(parameter.Name, parameter.DbType, parameter.Value));
                        }
                    }
                }
                sql += " GROUP BY " + dateField + " ORDER BY " + dateField;

                cmd.CommandText = sql;
                // A StatisticalDataModel built with no connection and an empty prefix is used only
                // for its ToEntity, which turns each Date/Count record into StatisticalData.
                var model = new StatisticalDataModel((IDbConnection)null, "");
                return cmd.EnumerateRecords(model.ToEntity);
            }, "Statistics");
        }

        /// <summary>
        /// Runs caller-written SQL, turning each QueryParameter into a new provider parameter on
        /// this command, and maps the rows with ToEntity. The SQL must select the columns ToEntity
        /// reads.
        /// </summary>
        public virtual IEnumerable<T1> ExecuteQuery(string sql, params QueryParameter[] dataParameters)
        {
            return DbExecute(cmd =>
            {
                foreach (var dataParameter in dataParameters)
                {
                    cmd.Parameters.Add(cmd.CreateParameter(dataParameter.Name, dataParameter.DbType, dataParameter.Value));
                }
                cmd.CommandText = sql;
                return cmd.EnumerateRecords(ToEntity);
            }, "ExecuteQuery");
        }

        /// <summary>
        /// Adds the caller's parameter objects to this command as they are. SqlClient rejects a
        /// parameter that already belongs to another command's collection, so callers pass fresh
        /// objects for each call.
        /// </summary>
        public virtual IEnumerable<T1> ExecuteQuery(string sql, params IDataParameter[] dataParameters)
        {
            return DbExecute(cmd =>
            {
                foreach (var dataParameter in dataParameters)
                {
                    cmd.Parameters.Add(dataParameter);
                }
                cmd.CommandText = sql;
                return cmd.EnumerateRecords(ToEntity);
            }, "ExecuteQuery");
        }

        /// <summary>
        /// Returns the affected-row count reported by ExecuteNonQuery for the caller's statement.
        /// </summary>
        public virtual int ExecuteNoneQuery(string sql, params IDataParameter[] dataParameters)
        {
            return DbExecute(cmd =>
            {
                foreach (var dataParameter in dataParameters)
                {
                    cmd.Parameters.Add(dataParameter);
                }
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }, "ExecuteNoneQuery");
        }

        /// <summary>
        /// Returns the first column of the first row as ExecuteScalar gives it. That is null when
        /// there are no rows and DBNull.Value for a database null.
        /// </summary>
        public virtual object ExecuteScalar(string sql, params IDataParameter[] dataParameters)
        {

            return DbExecute(cmd =>
            {
                foreach (var dataParameter in dataParameters)
                {
                    cmd.Parameters.Add(dataParameter);
                }
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }, "ExecuteScalar");
        }

        public virtual T1 Find(T2 key)
        {
            // A null key, or the default of T2 such as 0 for int, returns default(T1) without
            // touching the database.
            if (key == null || key.Equals(default(T2)))
            {
                return default(T1);
            }
            return DbExecute(cmd =>
            {
                // The key column is used only when the key property is a mapped scalar property.
                // Otherwise the method returns default(T1) with no query.
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                string condition = "";
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == KeyName)
                            {
                                condition = propertyInfo.Name.SqlEscape() + "=@" + propertyInfo.Name;
                                // The key is bound with the DbType of the key property's type.
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, propertyInfo.PropertyType.ToDbType(), key));
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(condition))
                {
                    return default(T1);
                }
                cmd.CommandText = GetSelectSQLColumns() + " WHERE " + condition;
                QueryParameter[] parameters = GetSelectColumnsParameter();
                if (parameters != null && parameters.Length > 0)
                {
                    foreach (QueryParameter parameter in parameters)
                    {
                        cmd.AddParameter(parameter);
                    }
                }
                // Only the first mapped record is returned; further rows with the same key are
                // ignored.
                return cmd.EnumerateRecords(ToEntity).FirstOrDefault();
            }, "Find");
        }

        /// <summary>
        /// Counts all rows of the table; the unboxing expects COUNT(*) to come back as an int, and
        /// a null result gives 0.
        /// </summary>
        public virtual int Count()
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName();
                object count = cmd.ExecuteScalar();
                if (count != null)
                {
                    return (int)count;
                }
                return 0;
            }, "Count");
        }

        /// <summary>
        /// Counts rows with the given key without reading them. Unlike Find, it sends the query
        /// even for a default key, and it binds the key with T2's DbType without checking the key
        /// property's mapping.
        /// </summary>
        public virtual bool Exsits(T2 key)
        {
            return DbExecute(cmd =>
            {
                string condition = KeyName.SqlEscape() + "=@" + KeyName;
                cmd.Parameters.Add(cmd.CreateParameter(KeyName, typeof(T2).ToDbType(), key));
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + " WHERE " + condition;
                return (int)cmd.ExecuteScalar() > 0;
            }, "Exsits");
        }

        /// <summary>
        /// Counts rows whose column equals value, using the same case-sensitive matching and IS
        /// NULL rule as FindAll. It returns 0 without SQL when propertyName is not a mapped scalar
        /// property.
        /// </summary>
        public virtual int Count<T3>(string propertyName, T3 value)
        {
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                string name = "";
                string condition = "";
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        // name tracks the current property; inside the match below it equals
                        // propertyInfo.Name.
                        name = propertyInfo.Name;
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == propertyName)
                            {
                                if (value == null || value.Equals(System.DBNull.Value))
                                {
                                    condition = name.SqlEscape() + " IS NULL";
                                }
                                else
                                {
                                    condition = name.SqlEscape() + "=@" + name;
                                    cmd.Parameters.Add(cmd.CreateParameter(name, propertyInfo.PropertyType.ToDbType(), value));
                                }
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(condition))
                {
                    return 0;
                }
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + " WHERE " + condition;
                return (int)cmd.ExecuteScalar();
            }, "Count");
        }

        /// <summary>
        /// An empty condition falls back to Count(), the whole-table count, unlike
        /// FindAll(QueryBase), which then returns nothing.
        /// </summary>
        public virtual int Count(QueryBase query)
        {
            return DbExecute(cmd =>
            {
                string condition = query.ToString();
                if(string.IsNullOrEmpty(condition))
                {
                    return Count();
                }
                condition = " WHERE " + condition;
                cmd.CommandText = "SELECT COUNT(*) FROM " + GetPluralizedName() + condition;
                foreach (QueryParameter parameter in query.GetParameters())
                {
                    if (cmd.Parameters.IndexOf("@" + parameter.Name) == -1)
                    {
                        cmd.Parameters.Add(cmd.CreateParameter(parameter.Name, parameter.DbType, parameter.Value));
                    }
                }
                return (int)cmd.ExecuteScalar();
            }, "Count");
        }

        /// <summary>
        /// Reads the MAX of one mapped scalar column over the whole table; a null result, as from
        /// an empty table, gives default(T3). The cast is an unboxing, so T3 must be the exact CLR
        /// type the provider returns: Max&lt;int&gt; works on an int column, while Max&lt;long&gt;
        /// on that column throws InvalidCastException.
        /// </summary>
        public virtual T3 Max<T3>(string maxPropertyName)
        {
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                string name = "";
                string maxName = "";
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        name = propertyInfo.Name;
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == maxPropertyName)
                            {
                                maxName = "MAX(" + name.SqlEscape() + ")";
                            }
                        }
                    }
                }
                cmd.CommandText = "SELECT " + maxName + " FROM " + GetPluralizedName();
                object value = cmd.ExecuteScalar();
                if (value == null || value == System.DBNull.Value)
                {
                    return default(T3);
                }
                return (T3)value;
            }, "Max");
        }


        /// <summary>
        /// Same shape as Max&lt;T3&gt; but uses SUM. T3 must match the type the database gives the
        /// sum, which SQL can widen beyond the column type, for example int for a smallint column.
        /// </summary>
        public virtual T3 Sum<T3>(string sumPropertyName)
        {
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                string name = "";
                string maxName = "";
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        name = propertyInfo.Name;
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == sumPropertyName)
                            {
                                maxName = "SUM(" + name.SqlEscape() + ")";
                            }
                        }
                    }
                }
                cmd.CommandText = "SELECT " + maxName + " FROM " + GetPluralizedName();
                object value = cmd.ExecuteScalar();
                if (value == null || value == System.DBNull.Value)
                {
                    return default(T3);
                }
                return (T3)value;
            }, "Sum");
        }



        /// <summary>
        /// Returns the maximum of maxPropertyName over rows whose propertyName equals value, with
        /// the filter following FindAll's rules. Both names are found in one pass over the
        /// properties, and when no filter column matches, default(T4) is returned without SQL.
        /// </summary>
        public virtual T4 Max<T3, T4>(string propertyName, T3 value, string maxPropertyName)
        {
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                string name = "";
                string condition = "";
                string maxName = "";
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] ignores = propertyInfo.GetCustomAttributes(NotMappedAttributeType, true);
                    if (ignores == null || ignores.Length == 0)
                    {
                        name = propertyInfo.Name;
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (propertyInfo.Name == propertyName)
                            {
                                if (value == null || value.Equals(System.DBNull.Value))
                                {
                                    condition = name.SqlEscape() + " IS NULL";
                                }
                                else
                                {
                                    condition = name.SqlEscape() + "=@" + name;
                                    cmd.Parameters.Add(cmd.CreateParameter(name, propertyInfo.PropertyType.ToDbType(), value));
                                }
                            }
                            if (propertyInfo.Name == maxPropertyName)
                            {
                                maxName = "MAX(" + name.SqlEscape() + ")";
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(condition))
                {
                    return default(T4);
                }
                cmd.CommandText = "SELECT " + maxName + " FROM " + GetPluralizedName() + " WHERE " + condition;
                object maxValue = cmd.ExecuteScalar();
                if (maxValue == null || maxValue == System.DBNull.Value)
                {
                    return default(T4);
                }
                return (T4)maxValue;
            }, "Max");
        }

        /// <summary>
        /// Inserts resource including values for properties marked IdentityAttribute, so an
        /// explicit identity value is stored instead of a generated one. The identity argument is
        /// not inserted; it only raises the seed used to restore identity generation afterwards.
        /// </summary>
        public virtual bool AddInt32Identity(T1 resource, string identityColumnName, int identity)
        {
            if (resource == null)
            {
                return false;
            }
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                List<string> names = new List<string>(propertyInfos.Length);
                Type editableType = typeof(AddableAttribute);
                Type identityType = typeof(IdentityAttribute);


                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] tagsEditable = propertyInfo.GetCustomAttributes(editableType, true);
                    object[] tagsIdentity = propertyInfo.GetCustomAttributes(identityType, true);
                    // A property qualifies when it carries either attribute; its value is read
                    // from resource.
                    if ((tagsIdentity != null && tagsIdentity.Length > 0) || (tagsEditable != null && tagsEditable.Length > 0))
                    {
                        object value = propertyInfo.GetValue(resource, null);
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            // Null scalar values are left out, so the database applies that
                            // column's default.
                            if (value != null)
                            {
                                names.Add(propertyInfo.Name);
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, propertyInfo.PropertyType.ToDbType(), value));
                            }
                        }
                        else
                        {
                            // For other property types, a property counts when
                            // GetIUniqueEntityGenericArgument returns a type. The referenced
                            // object's property named KeyName is stored, and null references are
                            // skipped.
                            Type entityInterface = propertyInfo.PropertyType.GetIUniqueEntityGenericArgument();
                            if (entityInterface != null && value != null)
                            {
                                names.Add(propertyInfo.Name);
                                value = propertyInfo.PropertyType.GetProperty(KeyName).GetValue(value, null);
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, entityInterface.ToDbType(), value));
                            }
                        }
                    }
                }
                if (names.Count == 0)
                {
                    return false;
                }
                // sql keeps the plain INSERT so the branch below can run it on its own between the
                // IDENTITY_INSERT switches.
                string sql = cmd.CommandText = "INSERT INTO " + GetPluralizedName() + " (" + string.Join(", ", names.Select(a => a.SqlEscape())) + ") VALUES (" + string.Join(", ", names.Select(a => "@" + a)) + ")";
                // On a SqlConnection, the insert and the IDENTITY_INSERT ON/OFF switches go in one
                // batch, and success is checked afterwards with Find on resource's key.
                if (DbConnection is System.Data.SqlClient.SqlConnection)
                {
                    cmd.CommandText = "SET IDENTITY_INSERT " + GetPluralizedName() +" ON;" + sql + ";SET IDENTITY_INSERT " + GetPluralizedName() + " OFF;";
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Reads the highest existing identity value before the insert; an empty table
                    // returns null and leaves seed at 1.
                    cmd.CommandText = "SELECT TOP(1) " + identityColumnName.SqlEscape() + " FROM " + GetPluralizedName() +" ORDER BY " + identityColumnName.SqlEscape() + " DESC";
                    object maxvalue = cmd.ExecuteScalar();
                    int seed = 1;
                    if(maxvalue != null)
                    {
                        seed = (int)maxvalue;
                    }
                    // The seed is the larger of that value and identity: a table maximum of 40
                    // with identity 55 gives 55, and a table maximum of 70 with identity 55 gives
                    // 70.
                    if(seed < identity)
                    {
                        seed = identity;
                    }

                    cmd.CommandText = "SET IDENTITY_INSERT " + GetPluralizedName() + " ON";
                    cmd.ExecuteNonQuery();
                    // The finally block restores identity generation and switches IDENTITY_INSERT
                    // off even when the insert throws.
                    try
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        if (cmd is System.Data.SqlClient.SqlCommand)
                        {
                            // RESEED sets the table's current identity value to seed, so with seed
                            // 55 and an increment of 1 the next generated value is 56.
                            cmd.CommandText = "DBCC CHECKIDENT ('" + GetPluralizedName() + "', RESEED, " + seed + ")";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "SET IDENTITY_INSERT " + GetPluralizedName() + " OFF";
                            cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            cmd.CommandText = "SET IDENTITY_INSERT " + GetPluralizedName() + " OFF";
                            cmd.ExecuteNonQuery();
                            // Redefines the column to start at seed + 1 with step 1, so seed 55
                            // makes the next generated value 56.
                            cmd.CommandText = "ALTER TABLE "+ GetPluralizedName() +" ALTER COLUMN " + identityColumnName.SqlEscape() + " IDENTITY (" + (seed + 1) + ", 1)";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // This branch reports true once the statements have run, without looking the
                    // row up.
                    return true;
                }
                // Reached only on the SqlConnection path: success means the key of resource can be
                // found after the batch.
                return Find(resource.GetKey()) != null;
            }, "AddInt32Identity");
        }


        /// <summary>
        /// Inserts resource using only properties marked AddableAttribute and returns true when
        /// exactly one row was inserted. It returns false without SQL for a null resource or when
        /// no value qualifies.
        /// </summary>
        public virtual bool Add(T1 resource)
        {
            if (resource == null)
            {
                return false;
            }
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                List<string> names = new List<string>(propertyInfos.Length);
                Type editableType = typeof(AddableAttribute);
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] tags = propertyInfo.GetCustomAttributes(editableType, true);
                    if (tags != null && tags.Length > 0)
                    {
                        object value = propertyInfo.GetValue(resource, null);
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            // Null values are left out of the column list, so the database applies
                            // its own default for that column.
                            if (value != null)
                            {
                                names.Add(propertyInfo.Name);
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, propertyInfo.PropertyType.ToDbType(), value));
                            }
                        }
                        else
                        {
                            Type entityInterface = propertyInfo.PropertyType.GetIUniqueEntityGenericArgument();
                            if (entityInterface != null && value != null)
                            {
                                names.Add(propertyInfo.Name);
                                // For a referenced object, the stored value is its property named
                                // KeyName, the key property name of T1, read through reflection on
                                // the referenced type.
                                value = propertyInfo.PropertyType.GetProperty(KeyName).GetValue(value, null);
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, entityInterface.ToDbType(), value));
                            }
                        }
                    }
                }
                if (names.Count == 0)
                {
                    return false;
                }
                cmd.CommandText = "INSERT INTO " + GetPluralizedName() + " (" + string.Join(", ", names.Select(a => a.SqlEscape())) + ") VALUES (" + string.Join(", ", names.Select(a => "@" + a)) + ")";
                return cmd.ExecuteNonQuery() == 1;
            }, "Add");
        }

        /// <summary>
        /// Inserts the same way as Add and returns the generated key. It returns default(T2) for a
        /// null resource, when no column qualifies, or when no row was inserted.
        /// </summary>
        public virtual T2 AddAutoKeyEntity(T1 resource)
        {
            if (resource == null)
            {
                return default(T2);
            }
            return DbExecute(cmd =>
            {
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                List<string> names = new List<string>(propertyInfos.Length);
                Type editableType = typeof(AddableAttribute);
                foreach (PropertyInfo propertyInfo in propertyInfos)
                {
                    object[] tags = propertyInfo.GetCustomAttributes(editableType, true);
                    if (tags != null && tags.Length > 0)
                    {
                        object value = propertyInfo.GetValue(resource, null);
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            if (value != null)
                            {
                                names.Add(propertyInfo.Name);
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, propertyInfo.PropertyType.ToDbType(), value));
                            }
                        }
                        else
                        {
                            Type entityInterface = propertyInfo.PropertyType.GetIUniqueEntityGenericArgument();
                            if (entityInterface != null && value != null)
                            {
                                names.Add(propertyInfo.Name);
                                value = propertyInfo.PropertyType.GetProperty(KeyName).GetValue(value, null);
                                cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, entityInterface.ToDbType(), value));
                            }
                        }
                    }
                }
                if (names.Count == 0)
                {
                    return default(T2);
                }
                cmd.CommandText = "INSERT INTO " + GetPluralizedName() + " (" + string.Join(", ", names.Select(a => a.SqlEscape())) + ") VALUES (" + string.Join(", ", names.Select(a => "@" + a)) + ")";
                if (cmd.ExecuteNonQuery() < 1)
                {
                    return default(T2);
                }
                // Runs on the same command and connection right after the insert, so @@IDENTITY
                // gives this session's last identity value.
                cmd.CommandText = "SELECT @@IDENTITY";
                object value1 = cmd.ExecuteScalar();
                if (value1 == null)
                {
                    return default(T2);
                }
                // @@IDENTITY comes back as a numeric value, decimal in SqlClient, so
                // Convert.ChangeType converts it instead of a cast: 42m with T2 int gives 42.
                return (T2)Convert.ChangeType(value1, typeof(T2));
            }, "AddAutoKeyEntity");
        }

        /// <summary>
        /// Exsits decides between Update, which applies ignoreProperties, and Add, which inserts
        /// every Addable value and does not use them. The existence check and the write run as
        /// separate DbExecute calls.
        /// </summary>
        public virtual bool Upsert(T1 resource, params string[] ignoreProperties)
        {
            if (resource == null)
            {
                return false;
            }
            if (this.Exsits(resource.GetKey()))
            {
                return Update(resource, ignoreProperties);
            }
            return Add(resource);
        }

        /// <summary>
        /// Updates the row with resource's key from properties marked EditableAttribute and not
        /// named in ignoreProperties. It returns true only when exactly one row changed.
        /// </summary>
        public virtual bool Update(T1 resource, params string[] ignoreProperties)
        {
            if (resource == null)
            {
                return false;
            }
            return DbExecute(cmd =>
            {
                List<string> conditions = new List<string>(30);
                Type editableType = typeof(EditableAttribute);
                Type bitflagType = typeof(BitFlagsAttribute);
                T2 key = default(T2);
                PropertyInfo[] propertyInfos = T1Type.GetProperties();
                for (int i = 0, cnt = propertyInfos.Length; i < cnt; i++)
                {
                    PropertyInfo propertyInfo = propertyInfos[i];
                    // The key is read before the ignore check, so naming the key property in
                    // ignoreProperties still leaves its value for the WHERE clause.
                    if (propertyInfo.Name == KeyName)
                    {
                        key = (T2)propertyInfo.GetValue(resource, null);
                    }
                    // Names are compared exactly and case-sensitively against property names.
                    if (ignoreProperties.Contains(propertyInfo.Name))
                    {
                        continue;
                    }
                    object[] tags = propertyInfo.GetCustomAttributes(editableType, true);
                    if (tags != null && tags.Length > 0)
                    {
                        object value = propertyInfo.GetValue(resource, null);
                        if (propertyInfo.PropertyType.IsValueType || propertyInfo.PropertyType == typeof(string) || propertyInfo.PropertyType.IsEnum)
                        {
                            object[] bitflags = propertyInfo.GetCustomAttributes(bitflagType, true);
                            if(bitflags == null || bitflags.Length == 0)
                            {
                                conditions.Add(propertyInfo.Name.SqlEscape() + "=@" + propertyInfo.Name);
                            }
                            else
                            {
                                // BitFlagsAttribute columns are merged with OR, so bits can be set
                                // here but not cleared: a stored 5 (0101) with value 2 (0010)
                                // becomes 7 (0111).
                                conditions.Add(propertyInfo.Name.SqlEscape() + "=" + propertyInfo.Name.SqlEscape() + " | @" + propertyInfo.Name);
                            }
                           

                            // Unlike Add, the parameter is added whatever the value is, null
                            // included.
                            cmd.Parameters.Add(cmd.CreateParameter(propertyInfo.Name, propertyInfo.PropertyType.ToDbType(), value));
                        }
                    }
                }
                // With no column to set, or a null or default key, the method returns false
                // without SQL; the column check comes first.
                if (conditions.Count == 0)
                {
                    return false;
                }
                if (key == null || key.Equals(default(T2)))
                {
                    return false;
                }
                // The 9999 suffix keeps the key's parameter name apart from the SET parameter of
                // the same name when the key property is itself Editable.
                cmd.Parameters.Add(cmd.CreateParameter(KeyName + "9999", typeof(T2).ToDbType(), key));
                cmd.CommandText = "UPDATE " + GetPluralizedName() + " SET " + string.Join(", ", conditions) + " WHERE " + KeyName.SqlEscape() + "=@" + KeyName + "9999";
                return cmd.ExecuteNonQuery() == 1;
            }, "Update");
        }

        /// <summary>
        /// Deletes by key. A null or default key returns false without SQL, and the result is true
        /// only when exactly one row was removed.
        /// </summary>
        public virtual bool Delete(T2 key)
        {
            if (key == null || key.Equals(default(T2)))
            {
                return false;
            }
            return DbExecute(cmd =>
            {
                cmd.Parameters.Add(cmd.CreateParameter(KeyName, typeof(T2).ToDbType(), key));
                cmd.CommandText = "DELETE FROM " + GetPluralizedName() + " WHERE " + KeyName.SqlEscape() + "=@" + KeyName;
                return cmd.ExecuteNonQuery() == 1;
            }, "Delete");
        }

        /// <summary>
        /// Removes every row of the table and returns how many were removed.
        /// </summary>
        public virtual int DeleteAll()
        {
            return DbExecute(cmd =>
            {
                cmd.CommandText = "DELETE FROM " + GetPluralizedName();
                return cmd.ExecuteNonQuery();
            }, "DeleteAll");
        }

        /// <summary>
        /// Used wherever the caller gives no ordering, in All, FindAll and the paged queries. Each
        /// listing appends ORDER BY followed by these items, so an implementation needs to return
        /// at least one.
        /// </summary>
        protected abstract OrderBy[] DefaultOrderBys
        {
            get;
        }
    }
}
