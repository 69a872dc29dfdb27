using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CALVATIA.DSP.Web
{
	public class Patients : SignedApiContract
	{
		/// <summary>
		/// Matches any character other than a digit or a slash. A word with no match is therefore
		/// also tried as a birth date.
		/// </summary>
		static readonly Regex NotDate = new Regex($"[^0-9\\/]");

		[GetAttribute]
		public async Task<Patient> Find(string id)
		{
			return await Run(() =>
			{
				if (id == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				var patient = ApiHandler.FindPatient(id);
				if (patient == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
				// Users who cannot view everything see only the studies they may access. The
				// patient's counts and file size are recomputed from those studies alone.
				if (!CanViewAll())
				{
					var studies = ApiHandler.FindStudiesFromPatientID(patient.PatientID);
					var s = new List<Study>();
					var account = GetSignedAccount();
					foreach (var item in studies)
					{
						if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, item, GuestAccessKey))
							s.Add(item);
					}
					// With no visible study the answer is 404, the same as for an unknown ID.
					if (s.Count == 0)
						throw new ReturnStatusCodeException(HttpStatusCode.NotFound);

					patient.NumberOfPatientRelatedInstances = s.Sum(st => st.NumberOfStudyRelatedInstances);
					patient.NumberOfPatientRelatedSeries = s.Sum(st => st.NumberOfStudyRelatedSeries);
					patient.NumberOfPatientRelatedStudies = s.Count;
					patient.FileSize = s.Sum(st => st.FileSize);
				}
				return patient;
			});
		}

		[GetAttribute]
		public async Task<PatientInformation[]> InformationFromID(string id)
		{
			return await Run(() =>
			{
				if (id == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				return ApiHandler.FindPatientInformationsFromID(id);
			});
		}
		[GetAttribute]
		public async Task<PatientInformation> Information(int? no)
		{
			return await Run(() =>
			{
				// Record numbers start at 1. Null, zero or a negative number gives 400.
				if (no == null || no.Value < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				return ApiHandler.FindPatientInformation(no.Value);
			});
		}

		[PostAttribute]
		public async Task<PatientInformation> AddInformation(string id, string name, string birthdate, string sex, string comments, string specificcharacterset)
		{
			return await Run(() =>
			{
				if (!HasPermission(PermissionNames.EditPatientInformation))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				if (id == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				var informations = ApiHandler.FindPatientInformationsFromID(id);
				// Name, birth date, sex and comments are joined without separators and compared
				// with each existing record for the same ID. The character set is not part of the
				// comparison. A match gives 409.
				var a = $"{name}{birthdate}{sex}{comments}";
				bool same = false;
				foreach (var i in informations)
				{
					var b = $"{i.PatientName}{i.PatientBirthDate}{i.PatientSex}{i.PatientComments}";
					if (a == b)
						same = true;
				}
				if (!same)
				{
					var information = new PatientInformation();
					information.PatientBirthDate = birthdate;
					information.PatientComments = comments;
					information.PatientID = id;
					information.PatientSex = sex;
					information.PatientName = name;
					information.SpecificCharacterSet = specificcharacterset;
					information.UpdatedAt = DateTime.UtcNow;
					// A number above zero is the new record's number. The stored record is read
					// back and returned.
					var no = ApiHandler.AddPatientInformation(information);
					if (no > 0)
						return ApiHandler.FindPatientInformation(no);
					else
						throw new ReturnStatusCodeException(HttpStatusCode.InternalServerError);
				}
				else
					throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
			});
		}

		[PatchAttribute]
		public async Task UpdateInformation(int? no, string id, string name, string birthdate, string sex, string comments, string specificcharacterset)
		{
			await Run(() =>
			{
				if (!HasPermission(PermissionNames.EditPatientInformation))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				if (no == null || no.Value < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				if (id == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				var informations = ApiHandler.FindPatientInformationsFromID(id);
				var a = $"{name}{birthdate}{sex}{comments}";
				bool same = false;
				foreach (var i in informations)
				{
					// The record being updated is left out of the duplicate check, so saving it
					// with its own values is not a conflict.
					if (i.No != no.Value)
					{
						var b = $"{i.PatientName}{i.PatientBirthDate}{i.PatientSex}{i.PatientComments}";
						if (a == b)
							same = true;
					}
				}
				if (!same)
				{
					var info = ApiHandler.FindPatientInformation(no.Value);
					if (info == null)
						throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
					// Null fields keep their stored value, but the patient ID is always
					// overwritten.
					if (birthdate != null)
						info.PatientBirthDate = birthdate;
					if (comments != null)
						info.PatientComments = comments;
					info.PatientID = id;
					if (name != null)
						info.PatientName = name;
					if (sex != null)
						info.PatientSex = sex;
					if (specificcharacterset != null)
						info.SpecificCharacterSet = specificcharacterset;
					if (!ApiHandler.UpdatePatientInformation(info))
						throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				}
				else
					throw new ReturnStatusCodeException(HttpStatusCode.Conflict);
			});
		}

		[DeleteAttribute]
		public async Task DeleteInformation(int? no)
		{
			await Run(() =>
			{
				if (!HasPermission(PermissionNames.EditPatientInformation))
					throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
				if (no == null || no.Value < 1)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				// Looked up first so that a missing record gives 404 rather than a failed delete.
				var info = ApiHandler.FindPatientInformation(no.Value);
				if (info == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
				if (!ApiHandler.DeletePatientInformation(no.Value))
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
			});
		}

		[PostAttribute]
		public async Task CreateInformations()
		{
			await Run(() => ApiHandler.CreatePatientInformations());
		}

		[GetAttribute]
		public async Task<PatientTreeItem> Tree(string id, bool? notIncludeFavorite)
		{
			return await Run(() =>
			{
				if (id == null)
					throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
				// Favorites are included unless the caller asks otherwise.
				var tree = ApiHandler.FindTreeFromPatientID(id, notIncludeFavorite ?? false);
				if (tree == null || tree.Studies == null)
					throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
				// Studies the caller may not see are removed from the tree. If none remain, the
				// answer is 404.
				if (!CanViewAll())
				{
					var list = new List<StudyTreeItem>();
					var account = GetSignedAccount();
					foreach (var item in tree.Studies)
					{
						if (ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, item.Study, GuestAccessKey))
							list.Add(item);
					}
					if (list.Count == 0)
						throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
					tree.Studies = list.ToArray();
				}
				return tree;
			});
		}

		[GetAttribute]
		public async Task<SearchedItems<PatientInformation>> Search(int offset, int limit, string[] patientID, string patientName, string patientBirthDate, string patientComments, string updatedat, string[] orderby, string[] patientSex, string[] word)
		{
			return await Run(() =>
			{
				var queries = new List<QueryBase>();
				var idlist = new List<string>();
				if (patientID != null)
				{
					if (patientID.Length > 0)
						idlist.AddRange(patientID);
				}
				if (word != null)
				{
					if (word.Length != 0)
					{
						// Each word becomes one OR group over ID, name, comments and, where it
						// fits, sex and birth date. All groups and the other filters are then
						// AND-ed, so every word must match somewhere.
						for (int i = 0; i < word.Length; i++)
						{
							var wq = new List<QueryBase>();
							wq.Add(QueryCreator.Create("PatientID", $"**%{word[i]}%", i + 1, false));
							wq.Add(QueryCreator.Create("PatientName", $"**%{word[i]}%", i + 1, false));
							wq.Add(QueryCreator.Create("PatientComments", $"**%{word[i]}%", i + 1, false));
							// Only a single-character word is tried against sex.
							if (word[i].Length == 1)
								wq.Add(QueryCreator.Create("PatientSex", $"{word[i]}", i + 1, false));
							if (!NotDate.IsMatch(word[i]))
							{
								// A digits-and-slashes word of exactly 10 characters must equal
								// the whole birth date. Any other length is matched as a part.
								if (word[i].Length == 10)
									wq.Add(QueryCreator.Create("PatientBirthDate", $"{word[i]}", i + 1, false));
								else
									wq.Add(QueryCreator.Create("PatientBirthDate", $"**%{word[i]}%", i + 1, false));
							}
							queries.Add(new OrQuery(wq.ToArray()));
						}
					}
				}
				// Filters whose query comes back null are left out of the AND.
				queries.AddIfNotNull(QueryCreator.Create("PatientID", idlist.ToArray(), word?.Length ?? 0));
				queries.AddIfNotNull(QueryCreator.Create("PatientName", patientName));
				queries.AddIfNotNull(QueryCreator.Create("PatientComments", patientComments));
				queries.AddIfNotNull(QueryCreator.Create("PatientBirthDate", patientBirthDate));
				queries.AddIfNotNull(QueryCreator.Create("PatientSex", patientSex));
				queries.AddIfNotNull(QueryCreator.Create("UpdatedAt", updatedat));

				return ApiHandler.SearchPatientInformations(offset, limit, new AndQuery(queries.ToArray()), QueryCreator.CreateOrderBy(orderby));
			});
		}
	}
}
