/*
 * Turns request parameters into query objects: sort specs from "field desc" text, field conditions
 * from values that may start with a two-character operator, and access filters built from a role's
 * and an institution's target lists. The scalar Create overloads parse one value into a FieldQuery
 * or BetweenQuery, and send StudyDate through ParseStudyDate for keywords and ranges. The array
 * overloads call the scalar ones once per value with running numbers and join the results under
 * OrQuery. CreateFilter builds an allowed value list per target field, turns each list into
 * conditions with a base number from 100 to 500, and groups them under AndQuery. It then places
 * that group, the referring physician condition and the caller's subqueries under one OrQuery. Bad
 * numeric input throws ReturnStatusCodeException with BadRequest.
 */
namespace CALVATIA.DSP.Web
{
	using CALVATIA.DSP.Entities;
	using CALVATIA.ServiceModel;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Data;
	using System.Globalization;
	using LightNode.Server;


	/// <summary>
	/// Holds no fields, so its methods share no state and can be called in any order.
	/// </summary>
	public static class QueryCreator
	{
		/// <summary>
		/// Parses each spec with the single-value overload and keeps the first spec for each field
		/// name, compared case-insensitively through ToLower; for example ["Name desc", "name",
		/// "Date"] gives Name DESC, then Date ASC. Returns null rather than an empty array when the
		/// input is null or empty or no spec survives.
		/// </summary>
		public static OrderBy[] CreateOrderBy(string[] values)
		{
			if (values == null || values.Length < 1)
			{
				return null;
			}

			var list = new List<OrderBy>();
			var names = new HashSet<string>();

			foreach (var value in values)
			{
				var orderBy = CreateOrderBy(value);

				// Null specs from blank entries are skipped, and a later duplicate name is dropped
				// even if its direction differs.
				if (orderBy != null && !names.Contains(orderBy.FieldName.ToLower()))
				{
					names.Add(orderBy.FieldName.ToLower());
					list.Add(orderBy);
				}
			}

			return list.Count > 0 ? list.ToArray() : null;
		}

		/// <summary>
		/// Splits on spaces only and drops empty pieces, so "  StudyDate   DESC" gives field
		/// StudyDate with DESC. The first token is the field. DESC is chosen only when the second
		/// token reads desc in any case; any other token, or none, leaves ASC, and tokens past the
		/// second are ignored. Text with no space is used whole as the field name, and blank input
		/// returns null.
		/// </summary>
		public static OrderBy CreateOrderBy(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}

			var orderText = value;
			var order = SortOrder.ASC;

			if (orderText.Contains(" "))
			{
				var array = orderText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				orderText = array[0];

				if (array.Length > 1 && !string.IsNullOrEmpty(array[1]) && array[1].ToLower() == "desc")
				{
					order = SortOrder.DESC;
				}
			}

			return new OrderBy(orderText, order);
		}

		public static QueryBase Create(string name, string subQueryField, string subQueryTable, QueryBase subQuery)
		{
			// Passes the arguments straight to InSubQuery, with name as its fieldName; nothing is
			// checked here.
			return new InSubQuery(subQueryField, subQueryTable, subQuery, fieldName: name);
		}

		/// <summary>
		/// Builds the access filter as an OrQuery of up to three kinds of parts, in this order: an
		/// AndQuery limiting Modality, InstitutionName, AETitle, BodyPartExamined and Institution;
		/// a condition on the account's ReferringPhysicianName; and every caller subquery. The
		/// limit group is built only when both targets report HasValue and at least one of them is
		/// not All. subQuery must not be null, because List.AddRange throws on null.
		/// </summary>
		public static QueryBase CreateFilter(Account account, Role role, Institution institution, QueryBase[] subQuery)
		{
			var list = new List<QueryBase>();

			if (institution.Targets.HasValue && role.Targets.HasValue)
			{
				if (!role.Targets.All || !institution.Targets.All)
				{
					var modality = new List<string>();
					var institutionNames = new List<string>();
					var aeTitles = new List<string>();
					var bodyParts = new List<string>();
					var institutionIds = new List<int>();
					// disjoint records whether any field's role and institution lists came out
					// with no common value; only the role-limited branch sets it.
					var disjoint = false;

					// When the role allows everything, the institution's lists are copied as they
					// are and disjoint stays false.
					if (role.Targets.All)
					{
						if (institution.Targets.Modality != null && institution.Targets.Modality.Length > 0)
						{
							modality.AddRange(institution.Targets.Modality);
						}

						if (institution.Targets.InstitutionName != null && institution.Targets.InstitutionName.Length > 0)
						{
							institutionNames.AddRange(institution.Targets.InstitutionName);
						}

						if (institution.Targets.AETitle != null && institution.Targets.AETitle.Length > 0)
						{
							aeTitles.AddRange(institution.Targets.AETitle);
						}

						if (institution.Targets.BodyPartExamined != null && institution.Targets.BodyPartExamined.Length > 0)
						{
							bodyParts.AddRange(institution.Targets.BodyPartExamined);
						}

						if (!institution.Targets.Institution.IsNullOrEmptyArray())
						{
							institutionIds.AddRange(institution.Targets.Institution);
						}
					}
					else
					{
						// Each field follows one rule. If the role lists values and the
						// institution is All or lists none, the role's list is used; if both list
						// values, their intersection is kept in role order; if the role lists
						// none, the institution's list is used. For example, role Modality [CT,
						// MR] with institution [MR, US] gives [MR].
						if (!role.Targets.Modality.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.Modality.IsNullOrEmptyArray())
							{
								modality.AddRange(role.Targets.Modality);
							}
							else
							{
								foreach (var value in role.Targets.Modality)
								{
									if (institution.Targets.Modality.Contains(value))
									{
										modality.Add(value);
									}
								}
								// An empty intersection, such as role [CT] against institution
								// [US], must mark the filter disjoint, since the empty list on its
								// own would only drop this field's condition.
								disjoint |= modality.Count == 0;
							}
						}
						else if (!institution.Targets.Modality.IsNullOrEmptyArray())
						{
							modality.AddRange(institution.Targets.Modality);
						}

						if (!role.Targets.InstitutionName.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.InstitutionName.IsNullOrEmptyArray())
							{
								institutionNames.AddRange(role.Targets.InstitutionName);
							}
							else
							{
								foreach (var value in role.Targets.InstitutionName)
								{
									if (institution.Targets.InstitutionName.Contains(value))
									{
										institutionNames.Add(value);
									}
								}
								disjoint |= institutionNames.Count == 0;
							}
						}
						else if (!institution.Targets.InstitutionName.IsNullOrEmptyArray())
						{
							institutionNames.AddRange(institution.Targets.InstitutionName);
						}

						if (!role.Targets.AETitle.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.AETitle.IsNullOrEmptyArray())
							{
								aeTitles.AddRange(role.Targets.AETitle);
							}
							else
							{
								foreach (var value in role.Targets.AETitle)
								{
									if (institution.Targets.AETitle.Contains(value))
									{
										aeTitles.Add(value);
									}
								}
								disjoint |= aeTitles.Count == 0;
							}
						}
						else if (!institution.Targets.AETitle.IsNullOrEmptyArray())
						{
							aeTitles.AddRange(institution.Targets.AETitle);
						}

						if (!role.Targets.BodyPartExamined.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
							{
								bodyParts.AddRange(role.Targets.BodyPartExamined);
							}
							else
							{
								foreach (var value in role.Targets.BodyPartExamined)
								{
									if (institution.Targets.BodyPartExamined.Contains(value))
									{
										bodyParts.Add(value);
									}
								}
								disjoint |= bodyParts.Count == 0;
							}
						}
						else if (!institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
						{
							bodyParts.AddRange(institution.Targets.BodyPartExamined);
						}

						if (!role.Targets.Institution.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.Institution.IsNullOrEmptyArray())
							{
								institutionIds.AddRange(role.Targets.Institution);
							}
							else
							{
								foreach (var value in role.Targets.Institution)
								{
									if (institution.Targets.Institution.Contains(value))
									{
										institutionIds.Add(value);
									}
								}
								disjoint |= institutionIds.Count == 0;
							}
						}
						else if (!institution.Targets.Institution.IsNullOrEmptyArray())
						{
							institutionIds.AddRange(institution.Targets.Institution);
						}
					}

					// Fields whose resulting list is empty add no condition. When a field's
					// role and institution lists share no value, the limit group is left out,
					// so only the referring physician and the subqueries can match.
					var authList = new List<QueryBase>();

					if (modality.Count > 0)
					{
						// Each field has its own base number. Modality [CT, MR] gives Equal
						// conditions numbered 101 and 102 under an OrQuery, while a single value
						// goes through the scalar overload with number 0.
						authList.Add(Create("Modality", modality.ToArray(), 100));
					}

					if (institutionNames.Count > 0)
					{
						authList.Add(Create("InstitutionName", institutionNames.ToArray(), 200));
					}

					if (aeTitles.Count > 0)
					{
						authList.Add(Create("AETitle", aeTitles.ToArray(), 300));
					}

					if (bodyParts.Count > 0)
					{
						authList.Add(Create("BodyPartExamined", bodyParts.ToArray(), 400));
					}

					if (institutionIds.Count > 0)
					{
						// The ids are ints, so each per-value call takes the Int32 branch of the
						// scalar Create.
						authList.Add(Create("Institution", institutionIds.ToArray(), 500));
					}

					if (authList.Count > 0 && !disjoint)
					{
						list.Add(new AndQuery(authList.ToArray()));
					}
				}
			}

			if (!string.IsNullOrEmpty(account.ReferringPhysicianName))
			{
				// The name goes through the scalar Create, so a name that starts with an operator
				// such as =* is read as that operator and not matched literally.
				list.Add(Create("ReferringPhysicianName", account.ReferringPhysicianName));
			}

			list.AddRange(subQuery);

			return new OrQuery(list.ToArray());
		}

		/// <summary>
		/// Works like the other CreateFilter, except for Modality and BodyPartExamined. When
		/// modalitiesInStudyData or bodyPartsInStudyData is non-null, that field's condition is
		/// built by CreateModalities or CreateBodyParts on ModalitiesInStudy or BodyPartsInStudy,
		/// not by a match on the allowed values. Passing null for either keeps that field's plain
		/// condition.
		/// </summary>
		public static QueryBase CreateFilter(Account account, Role role, Institution institution, string[] modalitiesInStudyData, string[] bodyPartsInStudyData, QueryBase[] subQuery)
		{
			var list = new List<QueryBase>();

			if (institution.Targets.HasValue && role.Targets.HasValue)
			{
				if (!role.Targets.All || !institution.Targets.All)
				{
					var modality = new List<string>();
					var institutionNames = new List<string>();
					var aeTitles = new List<string>();
					var bodyParts = new List<string>();
					var institutionIds = new List<int>();
					var disjoint = false;

					if (role.Targets.All)
					{
						if (institution.Targets.Modality != null && institution.Targets.Modality.Length > 0)
						{
							modality.AddRange(institution.Targets.Modality);
						}

						if (institution.Targets.InstitutionName != null && institution.Targets.InstitutionName.Length > 0)
						{
							institutionNames.AddRange(institution.Targets.InstitutionName);
						}

						if (institution.Targets.AETitle != null && institution.Targets.AETitle.Length > 0)
						{
							aeTitles.AddRange(institution.Targets.AETitle);
						}

						if (institution.Targets.BodyPartExamined != null && institution.Targets.BodyPartExamined.Length > 0)
						{
							bodyParts.AddRange(institution.Targets.BodyPartExamined);
						}

						if (!institution.Targets.Institution.IsNullOrEmptyArray())
						{
							institutionIds.AddRange(institution.Targets.Institution);
						}
					}
					else
					{
						if (!role.Targets.Modality.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.Modality.IsNullOrEmptyArray())
							{
								modality.AddRange(role.Targets.Modality);
							}
							else
							{
								foreach (var value in role.Targets.Modality)
								{
									if (institution.Targets.Modality.Contains(value))
									{
										modality.Add(value);
									}
								}
								disjoint |= modality.Count == 0;
							}
						}
						else if (!institution.Targets.Modality.IsNullOrEmptyArray())
						{
							modality.AddRange(institution.Targets.Modality);
						}

						if (!role.Targets.InstitutionName.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.InstitutionName.IsNullOrEmptyArray())
							{
								institutionNames.AddRange(role.Targets.InstitutionName);
							}
							else
							{
								foreach (var value in role.Targets.InstitutionName)
								{
									if (institution.Targets.InstitutionName.Contains(value))
									{
										institutionNames.Add(value);
									}
								}
								disjoint |= institutionNames.Count == 0;
							}
						}
						else if (!institution.Targets.InstitutionName.IsNullOrEmptyArray())
						{
							institutionNames.AddRange(institution.Targets.InstitutionName);
						}

						if (!role.Targets.AETitle.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.AETitle.IsNullOrEmptyArray())
							{
								aeTitles.AddRange(role.Targets.AETitle);
							}
							else
							{
								foreach (var value in role.Targets.AETitle)
								{
									if (institution.Targets.AETitle.Contains(value))
									{
										aeTitles.Add(value);
									}
								}
								disjoint |= aeTitles.Count == 0;
							}
						}
						else if (!institution.Targets.AETitle.IsNullOrEmptyArray())
						{
							aeTitles.AddRange(institution.Targets.AETitle);
						}

						if (!role.Targets.BodyPartExamined.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
							{
								bodyParts.AddRange(role.Targets.BodyPartExamined);
							}
							else
							{
								foreach (var value in role.Targets.BodyPartExamined)
								{
									if (institution.Targets.BodyPartExamined.Contains(value))
									{
										bodyParts.Add(value);
									}
								}
								disjoint |= bodyParts.Count == 0;
							}
						}
						else if (!institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
						{
							bodyParts.AddRange(institution.Targets.BodyPartExamined);
						}

						if (!role.Targets.Institution.IsNullOrEmptyArray())
						{
							if (institution.Targets.All || institution.Targets.Institution.IsNullOrEmptyArray())
							{
								institutionIds.AddRange(role.Targets.Institution);
							}
							else
							{
								foreach (var value in role.Targets.Institution)
								{
									if (institution.Targets.Institution.Contains(value))
									{
										institutionIds.Add(value);
									}
								}
								disjoint |= institutionIds.Count == 0;
							}
						}
						else if (!institution.Targets.Institution.IsNullOrEmptyArray())
						{
							institutionIds.AddRange(institution.Targets.Institution);
						}
					}

					var authList = new List<QueryBase>();

					if (modality.Count > 0)
					{
						if (modalitiesInStudyData != null)
						{
							// Data entries that contain an allowed modality are matched in place
							// of the modality itself, still numbered from base 100.
							authList.Add(CreateModalities(modalitiesInStudyData, modality.ToArray(), 100));
						}
						else
						{
							authList.Add(Create("Modality", modality.ToArray(), 100));
						}
					}

					if (institutionNames.Count > 0)
					{
						authList.Add(Create("InstitutionName", institutionNames.ToArray(), 200));
					}

					if (aeTitles.Count > 0)
					{
						authList.Add(Create("AETitle", aeTitles.ToArray(), 300));
					}

					if (bodyParts.Count > 0)
					{
						if (bodyPartsInStudyData != null)
						{
							authList.Add(CreateBodyParts(bodyPartsInStudyData, bodyParts.ToArray(), 400));
						}
						else
						{
							authList.Add(Create("BodyPartExamined", bodyParts.ToArray(), 400));
						}
					}

					if (institutionIds.Count > 0)
					{
						authList.Add(Create("Institution", institutionIds.ToArray(), 500));
					}

					if (authList.Count > 0 && !disjoint)
					{
						list.Add(new AndQuery(authList.ToArray()));
					}
				}
			}

			if (!string.IsNullOrEmpty(account.ReferringPhysicianName))
			{
				list.Add(Create("ReferringPhysicianName", account.ReferringPhysicianName));
			}

			list.AddRange(subQuery);

			return new OrQuery(list.ToArray());
		}

		/// <summary>
		/// Parses one value into a condition numbered number; a null value returns null. An int
		/// gives an Int32 equality. Other values are checked for a two-character operator prefix.
		/// Without one, the value becomes a String equality, or goes to ParseStudyDate for
		/// StudyDate. With one, the rest is the operand. timeZone only affects StudyDate keywords.
		/// </summary>
		public static QueryBase Create<T>(string name, T value, string timeZone, int number = 0, bool guid = false)
		{
			if (value == null)
			{
				return null;
			}

			// The check is on the generic type, so an int passed as object skips this branch and
			// is compared as a string.
			if (typeof(T) == typeof(int))
			{
				return new FieldQuery(name, SqlOperator.Equal, value, DbType.Int32, number);
			}

			// Without a prefix, the value itself, not its text, is handed to FieldQuery with
			// DbType.String, so "<5" is matched literally.
			if (!HasOperator(value.ToString()))
			{
				if (name == "StudyDate")
				{
					return ParseStudyDate(SqlOperator.Equal, value.ToString(), timeZone, number);
				}

				return new FieldQuery(name, SqlOperator.Equal, value, DbType.String, number);
			}

			var valueString = value.ToString();

			// An operator with no operand, such as ">=", returns null.
			if (valueString.Length < 3)
			{
				return null;
			}

			// For ">=5" the operator is GreaterThanOrEqual and the operand is "5".
			var sqlOperator = GetSqlOperator(valueString.Substring(0, 2));
			var queryValue = valueString.Substring(2);

			// StudyDate is checked before Between, so ParseStudyDate handles its ranges and
			// keywords whatever the prefix was.
			if (name == "StudyDate")
			{
				return ParseStudyDate(sqlOperator, queryValue, timeZone, number);
			}

			if (sqlOperator == SqlOperator.Between)
			{
				// Only the first two non-empty parts are used: "=~10~20" gives 10 to 20, "=~10~"
				// returns null, and "=~1~2~3" gives 1 to 2. BetweenQuery takes no number argument.
				var array = queryValue.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

				if (array == null || array.Length < 2)
				{
					return null;
				}

				// These ten field names are compared as Int32. A bound that int.TryParse rejects,
				// as in "=~a~5", fails the request with BadRequest instead of returning null.
				if (name == "SeriesNumber" || name == "Institution" || name == "AssignmentNo" || name == "InstanceNumber" || name == "No" || name == "Port" || name == "Provider" || name == "Status" || name == "Method" || name == "IsShared")
				{
					int value1;

					if (!int.TryParse(array[0], out value1))
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					int value2;

					if (!int.TryParse(array[1], out value2))
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return new BetweenQuery(name, value1, value2, DbType.Int32);
				}
				else
				{
					return new BetweenQuery(name, array[0], array[1], DbType.String);
				}
			}

			// For the same ten names, a single operand must parse as an int; for example "<<7" on
			// Port gives LessThan 7. Other names keep the operand as a string.
			if (name == "SeriesNumber" || name == "Institution" || name == "AssignmentNo" || name == "InstanceNumber" || name == "No" || name == "Port" || name == "Provider" || name == "Status" || name == "Method" || name == "IsShared")
			{
				int intValue;

				if (!int.TryParse(queryValue, out intValue))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}

				return new FieldQuery(name, sqlOperator, intValue, DbType.Int32, number);
			}
			else
			{
				return new FieldQuery(name, sqlOperator, queryValue, DbType.String, number);
			}
		}

		/// <summary>
		/// Parses exactly like the timeZone overload, except that StudyDate gets an empty timeZone,
		/// so its keywords resolve against DateTime.Now on the server.
		/// </summary>
		public static QueryBase Create<T>(string name, T value, int number = 0, bool guid = false)
		{
			if (value == null)
			{
				return null;
			}

			if (typeof(T) == typeof(int))
			{
				return new FieldQuery(name, SqlOperator.Equal, value, DbType.Int32, number);
			}

			if (!HasOperator(value.ToString()))
			{
				if (name == "StudyDate")
				{
					return ParseStudyDate(SqlOperator.Equal, value.ToString(), "", number);
				}

				return new FieldQuery(name, SqlOperator.Equal, value, DbType.String, number);
			}

			var valueString = value.ToString();

			if (valueString.Length < 3)
			{
				return null;
			}

			var sqlOperator = GetSqlOperator(valueString.Substring(0, 2));
			var queryValue = valueString.Substring(2);

			if (name == "StudyDate")
			{
				return ParseStudyDate(sqlOperator, queryValue, "", number);
			}

			if (sqlOperator == SqlOperator.Between)
			{
				var array = queryValue.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

				if (array == null || array.Length < 2)
				{
					return null;
				}

				if (name == "SeriesNumber" || name == "Institution" || name == "AssignmentNo" || name == "InstanceNumber" || name == "No" || name == "Port" || name == "Provider" || name == "Status" || name == "Method" || name == "IsShared")
				{
					int value1;

					if (!int.TryParse(array[0], out value1))
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					int value2;

					if (!int.TryParse(array[1], out value2))
					{
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
					}

					return new BetweenQuery(name, value1, value2, DbType.Int32);
				}
				else
				{
					return new BetweenQuery(name, array[0], array[1], DbType.String);
				}
			}

			if (name == "SeriesNumber" || name == "Institution" || name == "AssignmentNo" || name == "InstanceNumber" || name == "No" || name == "Port" || name == "Provider" || name == "Status" || name == "Method" || name == "IsShared")
			{
				int intValue;

				if (!int.TryParse(queryValue, out intValue))
				{
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}

				return new FieldQuery(name, sqlOperator, intValue, DbType.Int32, number);
			}
			else
			{
				return new FieldQuery(name, sqlOperator, queryValue, DbType.String, number);
			}
		}

		/// <summary>
		/// Returns the current UTC clock reading, shifted by the offset string that
		/// Culture.TimeZone holds for timeZone, passed through TimeOffset.Parse and AddOffset. An
		/// empty or unknown zone returns the unshifted UTC reading.
		/// </summary>
		private static DateTime NowToLocalDateTime(string timeZone)
		{
			var now = DateTime.UtcNow;

			// DateTime.UtcNow carries Kind Utc, so this rewrites the Kind to Local while keeping
			// the same ticks; no conversion to the server's zone takes place.
			if (now.Kind == DateTimeKind.Utc)
			{
				now = new DateTime(now.Ticks, DateTimeKind.Local);
			}

			if (string.IsNullOrEmpty(timeZone) || !Culture.TimeZone.ContainsKey(timeZone))
			{
				return now;
			}

			var timeOffset = Culture.TimeZone[timeZone];
			return now.AddOffset(TimeOffset.Parse(timeOffset));
		}

		/// <summary>
		/// Resolves a StudyDate value. The keywords today, yesterday, pastweek and pastmonth, in
		/// any case, become yyyy/MM/dd strings in the invariant culture. pastweek spans now minus 6
		/// days through today, which is 7 days, and pastmonth spans now minus 30 days through
		/// today. Keywords ignore sqlOperator and use equality or a range.
		/// </summary>
		private static QueryBase ParseStudyDate(SqlOperator sqlOperator, string value, string timeZone, int number = 0)
		{
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			var lower = value.ToLower();

			// Without a timeZone the server's local time is used; with one, NowToLocalDateTime
			// supplies a reading based on UTC.
			var now = DateTime.Now;

			if (!string.IsNullOrEmpty(timeZone))
			{
				now = NowToLocalDateTime(timeZone);
			}

			switch (lower)
			{
				case "today": return new FieldQuery("StudyDate", SqlOperator.Equal, now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), DbType.String, number);
				case "yesterday": return new FieldQuery("StudyDate", SqlOperator.Equal, now.AddDays(-1).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), DbType.String, number);
				case "pastweek": return new BetweenQuery("StudyDate", now.AddDays(-6).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), DbType.String);
				case "pastmonth": return new BetweenQuery("StudyDate", now.AddDays(-30).ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture), DbType.String);
			}

			// Any other value with exactly two non-empty parts around ~ becomes a string
			// BetweenQuery with no number, and the parts are not checked as dates. One part, or
			// three or more, fall through to a single condition on the whole value with
			// sqlOperator.
			var array = value.Split(new char[] { '~' }, StringSplitOptions.RemoveEmptyEntries);

			if (array != null && array.Length == 2)
			{
				return new BetweenQuery("StudyDate", array[0], array[1], DbType.String);
			}

			return new FieldQuery("StudyDate", sqlOperator, value, DbType.String, number);
		}

		/// <summary>
		/// Builds one condition per value, numbered index+1, index+2 and so on, passes each to
		/// AddIfNotNull and joins them under OrQuery. A single input value goes to the scalar
		/// overload with number 0 and ignores index. If several values leave only one condition, it
		/// is returned alone and keeps its number. Null or empty input returns null.
		/// </summary>
		public static QueryBase Create<T>(string name, T[] values, string timeZone, int index = 0, bool guid = false)
		{
			if (values == null || values.Length == 0)
			{
				return null;
			}

			if (values.Length == 1)
			{
				return Create(name, values[0], timeZone);
			}

			var list = new List<QueryBase>();

			for (int i = 0; i < values.Length; i++)
			{
				list.AddIfNotNull(Create(name, values[i], timeZone, index + i + 1, guid));
			}

			if (list.Count == 0)
			{
				return null;
			}
			else if (list.Count == 1)
			{
				return list[0];
			}
			else
			{
				return new OrQuery(list.ToArray());
			}
		}

		/// <summary>
		/// Same as the timeZone overload, except that StudyDate values resolve against the server's
		/// local time.
		/// </summary>
		public static QueryBase Create<T>(string name, T[] values, int index = 0, bool guid = false)
		{
			if (values == null || values.Length == 0)
			{
				return null;
			}

			if (values.Length == 1)
			{
				return Create(name, values[0]);
			}

			var list = new List<QueryBase>();

			for (int i = 0; i < values.Length; i++)
			{
				list.AddIfNotNull(Create(name, values[i], index + i + 1, guid));
			}

			if (list.Count == 0)
			{
				return null;
			}
			else if (list.Count == 1)
			{
				return list[0];
			}
			else
			{
				return new OrQuery(list.ToArray());
			}
		}

		/// <summary>
		/// True when the first two characters are one of the nine recognised operators; text
		/// shorter than two characters never has one. Only these prefixes make Create treat the
		/// rest of the value as an operand.
		/// </summary>
		private static bool HasOperator(string value)
		{
			if (value.Length < 2)
			{
				return false;
			}

			var substring = value.Substring(0, 2);

			switch (substring)
			{
				case "=~":
				case "==":
				case "!=":
				case "=*":
				case ">=":
				case "<=":
				case ">>":
				case "<<":
				case "**": return true;
			}

			return false;
		}

		/// <summary>
		/// Maps a two-character prefix to its SqlOperator: =* to StartWith, == to Equal, != to
		/// NotEqual, =~ to Between, &gt;= and &lt;= to the inclusive comparisons, &gt;&gt; and
		/// &lt;&lt; to the strict ones, and ** to Like. Any other string fails the request with
		/// BadRequest.
		/// </summary>
		private static SqlOperator GetSqlOperator(string operationString)
		{
			if (string.IsNullOrEmpty(operationString) || operationString.Length < 2)
			{
				throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
			}

			switch (operationString)
			{
				case "=*": return SqlOperator.StartWith;
				case "==": return SqlOperator.Equal;
				case "!=": return SqlOperator.NotEqual;
				case "=~": return SqlOperator.Between;
				case ">=": return SqlOperator.GreaterThanOrEqual;
				case "<=": return SqlOperator.LessThanOrEqual;
				case ">>": return SqlOperator.GreaterThan;
				case "<<": return SqlOperator.LessThan;
				case "**": return SqlOperator.Like;
			}

			throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
		}

		/// <summary>
		/// Collects what CreateModality builds for each allowed value, passing index by reference
		/// so numbering keeps rising across values. With base 100, data ["CT,MR", "MR", "US"] and
		/// allowed [mr], this gives ModalitiesInStudy conditions 101 and 102. Returns null for an
		/// empty list, the sole entry when there is one, and an OrQuery otherwise. Neither array
		/// may be null.
		/// </summary>
		public static QueryBase CreateModalities(string[] data, string[] value, int index = 0)
		{
			var list = new List<QueryBase>();

			foreach (var i in value)
			{
				list.AddIfNotNull(CreateModality(data, i, ref index));
			}

			if (list.Count == 0)
			{
				return null;
			}
			else if (list.Count == 1)
			{
				return list[0];
			}
			else
			{
				return new OrQuery(list.ToArray());
			}
		}

		/// <summary>
		/// Takes every non-empty data entry that contains value as given, upper-cased or
		/// lower-cased, and builds a ModalitiesInStudy condition on it through Create, so an entry
		/// such as "Mr" matches only an exact substring. An entry that matches two allowed values
		/// is added once for each. If nothing matches, the value itself is used. An empty value
		/// returns null without touching index.
		/// </summary>
		static QueryBase[] CreateModality(string[] data, string value, ref int index)
		{
			if (!string.IsNullOrEmpty(value))
			{
				var list = new List<QueryBase>();

				foreach (var d in data)
				{
					if (!string.IsNullOrEmpty(d))
					{
						if (d.Contains(value) || d.Contains(value.ToUpper()) || d.Contains(value.ToLower()))
						{
							// index is raised before use, so the first condition gets base+1 and
							// the caller sees the last number used.
							++index;
							list.Add(Create("ModalitiesInStudy", d, index));
						}
					}
				}

				if (list.Count == 0)
				{
					++index;
					return new QueryBase[] { Create("ModalitiesInStudy", value, index) };
				}
				else
				{
					return list.ToArray();
				}
			}

			return null;
		}

		/// <summary>
		/// Same scheme as CreateModalities, on BodyPartsInStudy, with numbering running on from
		/// index across all allowed body parts.
		/// </summary>
		public static QueryBase CreateBodyParts(string[] data, string[] value, int index = 0)
		{
			var list = new List<QueryBase>();

			foreach (var i in value)
			{
				list.AddIfNotNull(CreateBodyPart(data, i, ref index));
			}

			if (list.Count == 0)
			{
				return null;
			}
			else if (list.Count == 1)
			{
				return list[0];
			}
			else
			{
				return new OrQuery(list.ToArray());
			}
		}

		/// <summary>
		/// Mirrors CreateModality for body parts: the same substring matches raise index for each
		/// hit, and with no hit the value itself is used.
		/// </summary>
		static QueryBase[] CreateBodyPart(string[] data, string value, ref int index)
		{
			if (!string.IsNullOrEmpty(value))
			{
				var list = new List<QueryBase>();

				foreach (var d in data)
				{
					if (!string.IsNullOrEmpty(d))
					{
						if (d.Contains(value) || d.Contains(value.ToUpper()) || d.Contains(value.ToLower()))
						{
							++index;
							list.Add(Create("BodyPartsInStudy", d, index));
						}
					}
				}

				if (list.Count == 0)
				{
					++index;
					return new QueryBase[] { Create("BodyPartsInStudy", value, index) };
				}
				else
				{
					return list.ToArray();
				}
			}

			return null;
		}
	}
}
