/*
 * Exposes REST endpoints to request an edit of an existing study's patient and study attributes,
 * to read that edit's status, and to cancel it. Request loads the study, checks that the signed
 * account may see it, and changes it in place. Each non-null parameter overwrites its field: null
 * leaves the field unchanged and an empty string clears it. The changed study, the account id and
 * the study's previous PatientID and UID then go to ApiHandler.EditStudy. Find and Cancel look the
 * status up by lower-cased id.
 */
using CALVATIA.DICOM3;
using CALVATIA.DSP.Entities;
using CALVATIA.ServiceModel;
using LightNode.Server;
using System;
using System.Threading.Tasks;
using System.Net;

namespace CALVATIA.DSP.Web {
  public class EditStudy : SignedApiContract {
    #region REST
    [Delete]
    public async Task Cancel(string id) => await Run(() => {
      if(!this.HasPermission(PermissionNames.EditStudy)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      if(String.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      if(ApiHandler.FindEditStatus(id.ToLower()) == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
      // A status that exists but cannot be cancelled yields BadRequest rather than NotFound.
      if(!ApiHandler.CancelEdit(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
    });

    [Get]
    public async Task<EditStatus> Find(string id) => await Run(() => {
      if(!this.HasPermission(PermissionNames.EditStudy)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      if(String.IsNullOrEmpty(id)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      var status = ApiHandler.FindEditStatus(id.ToLower());
      if(status == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
      return status;
    });

    [Post]
    public async Task<EditStatus> Request(string uid, string patientID, string patientName, string patientBirthDate, string patientComments, string studyID, string studyDescription, string referringphysicianname, string performingPhysicianName, string accessionNumber, string institutionName, string patientSex, string aetitle) => await Run(() => {
      if(!this.HasPermission(PermissionNames.EditStudy)) throw new ReturnStatusCodeException(HttpStatusCode.Unauthorized);
      if(String.IsNullOrEmpty(uid)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
      Study target = ApiHandler.FindStudy(uid);
      if(target == null) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
      var account = this.GetSignedAccount();
      // A study the caller cannot see is reported as NotFound, the same as one that does not
      // exist.
      if(!ApiHandler.CanSeeStudy(account, SignedRole, SignedInstitution, target, GuestAccessKey)) throw new ReturnStatusCodeException(HttpStatusCode.NotFound);
      // The old identifiers are captured before the in-place changes below, since EditStudy needs
      // both the old and the new values.
      string oldPatientID = target.PatientID;
      string oldUID = target.StudyInstanceUID;
      if(patientID != null) target.PatientID = patientID;
      if(patientName != null) target.PatientName = patientName;
      if(referringphysicianname != null) target.ReferringPhysicianName = referringphysicianname;
      if(performingPhysicianName != null) target.PerformingPhysicianName = performingPhysicianName;
      if(patientBirthDate != null) {
        // Clearing the birth date leaves any stored PatientAge untouched.
        if(patientBirthDate == "") target.PatientBirthDate = "";
        else {
          Date extDate;
          if(!Date.TryParse(patientBirthDate, out extDate)) throw new ReturnStatusCodeException(HttpStatusCode.BadRequest);
          target.PatientBirthDate = patientBirthDate;
          // The age is recomputed only when the study already had one, and the new birth date is
          // measured against the study's StudyDate.
          if(!String.IsNullOrEmpty(target.PatientAge)) {
            var age = ApiHandler.GetPatientAge(target.StudyDate, target.PatientBirthDate);
            // A negative age, meaning the birth date falls after the study date, clears the age;
            // otherwise it is stored as a year-based age string.
            if(age < 0) target.PatientAge = "";
            else target.PatientAge = new AgeString(age, AgeUnit.Year).ToString();
          }
        }
      }
      if(patientComments != null) target.PatientComments = patientComments;
      if(studyID != null) target.StudyID = studyID;
      if(studyDescription != null) target.StudyDescription = studyDescription;
      if(accessionNumber != null) target.AccessionNumber = accessionNumber;
      if(institutionName != null) target.InstitutionName = institutionName;
      // Sex and AE title are stored as given, with no format checks.
      if(patientSex != null) target.PatientSex = patientSex;
      if(aetitle != null) target.AETitle = aetitle;
      return ApiHandler.EditStudy(account.Id, target, oldPatientID, oldUID);
    });
    #endregion
  }
}
