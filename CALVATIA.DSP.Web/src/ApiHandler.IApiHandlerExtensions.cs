/*
 * Decides whether an account may view a study, and returns false instead of throwing when an input
 * is missing. Both methods follow the same path. They run null checks, then branch on account
 * authority: 0 denies, 1 allows, and other values fall through to a referring-physician match.
 * After that, the role's and institution's target lists are merged field by field, and the study
 * must match every non-empty merged list. CanSeeStudy adds share lookups through the handler
 * before and inside that path. CanSeeStudyWithOutShare never calls the handler and refuses the
 * share guest account outright when an access key is given. Neither method keeps state between
 * calls.
 */
using CALVATIA.DSP.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// Extension methods on IApiHandler. Only CanSeeStudy calls the receiver, for share lookups,
    /// but both methods return false when it is null.
    /// </summary>
    internal static class IApiHandlerExtensions
    {
        /// <summary>
        /// Judges visibility from account authority, referring physician and role and institution
        /// targets alone, without consulting any share record.
        /// </summary>
        public static bool CanSeeStudyWithOutShare(this IApiHandler handler, Account account, Role role, Institution institution, Study study, string accessKey)
        {
            // A null receiver denies access instead of throwing, even though this method never
            // calls it.
            if (handler == null)
                return false;

            if (study == null)
                return false;
            
            if (account == null)
                return false;



            // Padding with spaces lets later checks search for " X " and so match whole
            // space-separated tokens only. For ModalitiesInStudy "CT MR" the padded text is " CT
            // MR ", which contains " MR " but not " M ". A null value pads to two spaces and
            // matches no token.
            string studyModality = " " + study.ModalitiesInStudy + " ";
            string studyBodyPart = " " + study.BodyPartsInStudy + " ";

            // The share guest account is refused whenever an access key is given, since
            // share-based access for it is granted only by CanSeeStudy. Without an access key the
            // guest id falls through to the authority checks like any other account.
            if (!string.IsNullOrEmpty(accessKey) && account.Id == "sonicdicom_share_guest")
            {
                return false;
            }
            else
            {
                // Authority 0 denies and 1 allows before role and institution are looked at. Any
                // other value goes on to the target rules below.
                if (account.Authority == 0)
                {
                    return false;
                }
                else if (account.Authority == 1)
                {
                    return true;
                }
                else
                {
                    // Role and institution are required only for authority values other than 0 and
                    // 1. A missing one denies access.
                    if (role == null)
                        return false;

                    if (institution == null)
                        return false;

                    // Access is granted at once only when both role and institution have
                    // Targets.All set. If either is false, the study must pass the narrower checks
                    // that follow.
                    if (institution.Targets.All == false ||
                        role.Targets.All == false)
                    {
                        // A study whose referring physician name equals the account's is visible
                        // regardless of targets. An empty account value never takes this shortcut,
                        // so a null study name cannot match a blank account name.
                        if (!string.IsNullOrEmpty(account.ReferringPhysicianName) &&
                            study.ReferringPhysicianName == account.ReferringPhysicianName)
                        {
                            return true;
                        }

                        // Stays false when either target set has no value, so the method then
                        // returns false without building any list.
                        bool contains = false;
                        if (institution.Targets.HasValue && role.Targets.HasValue)
                        {
                            // One merged list per study field. A list left empty after merging
                            // means that field places no restriction on the study.
                            List<string> modalities = new List<string>();
                            List<string> institutionNames = new List<string>();
                            List<string> aetitles = new List<string>();
                            List<string> bodyParts = new List<string>();
                            List<int> institutions = new List<int>();
                            // Set when role and institution both restrict a field but share no
                            // value in it, which forces a denial below.
                            bool disjoint = false;

                            // Here institution.Targets.All must be false, because both flags being
                            // set already returned true, so the institution's lists alone form the
                            // restriction.
                            if (role.Targets.All)
                            {
                                if(!institution.Targets.Modality.IsNullOrEmptyArray())
                                    modalities.AddRange(institution.Targets.Modality);

                                if (!institution.Targets.InstitutionName.IsNullOrEmptyArray())
                                    institutionNames.AddRange(institution.Targets.InstitutionName);

                                if (!institution.Targets.AETitle.IsNullOrEmptyArray())
                                    aetitles.AddRange(institution.Targets.AETitle);

                                if (!institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
                                    bodyParts.AddRange(institution.Targets.BodyPartExamined);

                                if (!institution.Targets.Institution.IsNullOrEmptyArray())
                                    institutions.AddRange(institution.Targets.Institution);
                            }
                            else
                            {
                                // For each field, a role list is intersected with the institution
                                // list when both restrict. It is taken as is when the institution
                                // does not restrict, and the institution list is used when the
                                // role has none. For example, role [CT, MR] with institution [MR,
                                // US] gives [MR], while role [CT] with institution [US] gives []
                                // and sets disjoint.
                                if (!role.Targets.Modality.IsNullOrEmptyArray())
                                {
                                    // Institution Targets.All or an empty institution list means
                                    // the institution places no limit on this field.
                                    if (institution.Targets.All || institution.Targets.Modality.IsNullOrEmptyArray())
                                    {
                                        modalities.AddRange(role.Targets.Modality);
                                    }
                                    else
                                    {
                                        foreach (string target in role.Targets.Modality)
                                        {
                                            if (institution.Targets.Modality.Contains(target))
                                                modalities.Add(target);

                                        }
                                        // An empty intersection would later look the same as an
                                        // unrestricted field, so it is recorded separately.
                                        disjoint |= modalities.Count == 0;
                                    }
                                }
                                else if (!institution.Targets.Modality.IsNullOrEmptyArray())
                                {
                                    modalities.AddRange(institution.Targets.Modality);
                                }


                                // Institution names follow the same merge rule as modalities.
                                if (!role.Targets.InstitutionName.IsNullOrEmptyArray())
                                {
                                    if (institution.Targets.All || institution.Targets.InstitutionName.IsNullOrEmptyArray())
                                    {
                                        institutionNames.AddRange(role.Targets.InstitutionName);
                                    }
                                    else
                                    {
                                        foreach (string target in role.Targets.InstitutionName)
                                        {
                                            if (institution.Targets.InstitutionName.Contains(target))
                                                institutionNames.Add(target);

                                        }
                                        disjoint |= institutionNames.Count == 0;
                                    }
                                }
                                else if (!institution.Targets.InstitutionName.IsNullOrEmptyArray())
                                {
                                    institutionNames.AddRange(institution.Targets.InstitutionName);
                                }


                                // AE titles follow the same merge rule.
                                if (!role.Targets.AETitle.IsNullOrEmptyArray())
                                {
                                    if (institution.Targets.All || institution.Targets.AETitle.IsNullOrEmptyArray())
                                    {
                                        aetitles.AddRange(role.Targets.AETitle);
                                    }
                                    else
                                    {
                                        foreach (string target in role.Targets.AETitle)
                                        {
                                            if (institution.Targets.AETitle.Contains(target))
                                                aetitles.Add(target);

                                        }
                                        disjoint |= aetitles.Count == 0;
                                    }

                                }
                                else if (!institution.Targets.AETitle.IsNullOrEmptyArray())
                                {
                                    aetitles.AddRange(institution.Targets.AETitle);
                                }


                                // Examined body parts follow the same merge rule.
                                if (!role.Targets.BodyPartExamined.IsNullOrEmptyArray())
                                {
                                    if (institution.Targets.All || institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
                                    {
                                        bodyParts.AddRange(role.Targets.BodyPartExamined);
                                    }
                                    else
                                    {
                                        foreach (string target in role.Targets.BodyPartExamined)
                                        {
                                            if (institution.Targets.BodyPartExamined.Contains(target))
                                                bodyParts.Add(target);

                                        }
                                        disjoint |= bodyParts.Count == 0;
                                    }
                                }
                                else if (!institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
                                {
                                    bodyParts.AddRange(institution.Targets.BodyPartExamined);
                                }



                                // Institution numbers follow the same merge rule, compared as
                                // integers.
                                if (!role.Targets.Institution.IsNullOrEmptyArray())
                                {
                                    if (institution.Targets.All || institution.Targets.Institution.IsNullOrEmptyArray())
                                    {
                                        institutions.AddRange(role.Targets.Institution);
                                    }
                                    else
                                    {
                                        foreach (int target in role.Targets.Institution)
                                        {
                                            if (institution.Targets.Institution.Contains(target))
                                                institutions.Add(target);
                                        }
                                        disjoint |= institutions.Count == 0;
                                    }
                                }
                                else if (!institution.Targets.Institution.IsNullOrEmptyArray())
                                {
                                    institutions.AddRange(institution.Targets.Institution);
                                }
                            }

                            // Access is denied when a field's role and institution lists share
                            // no value, or when every derived list ends up empty.
                            if (disjoint || modalities.Count == 0 && institutionNames.Count == 0 && aetitles.Count == 0 && bodyParts.Count == 0 && institutions.Count == 0)
                            {
                                return false;
                            }

                            // Fields combine with AND and values within a field with OR. Each
                            // non-empty list needs at least one match, and the first field that
                            // fails returns false.
                            if (modalities.Count > 0)
                            {
                                foreach (string target in modalities)
                                {
                                    // Token match against the padded modality string, so "MR"
                                    // matches "CT MR" but not "MRI".
                                    if (studyModality.Contains(" " + target + " "))
                                        contains = true;
                                }
                            }
                            else contains = true;

                            if (contains == false)
                                return false;

                            // Reset before each field so one field's match cannot carry into the
                            // next.
                            contains = false;

                            if (institutionNames.Count > 0)
                            {
                                foreach (string target in institutionNames)
                                {
                                    // Institution name and AE title must equal a listed value
                                    // exactly, case included, since string equality here is
                                    // ordinal.
                                    if (study.InstitutionName == target)
                                        contains = true;
                                }
                            }
                            else contains = true;

                            if (contains == false)
                                return false;

                            contains = false;

                            if (aetitles.Count > 0)
                            {
                                foreach (string target in aetitles)
                                {
                                    if (study.AETitle == target)
                                        contains = true;
                                }
                            }
                            else contains = true;

                            if (contains == false)
                                return false;

                            contains = false;

                            if (bodyParts.Count > 0)
                            {
                                foreach (string target in bodyParts)
                                {
                                    // Body parts use the same padded token match as modalities, so
                                    // a target matches only a whole space-separated entry of
                                    // BodyPartsInStudy.
                                    if (studyBodyPart.Contains(" " + target + " "))
                                        contains = true;
                                }
                            }
                            else contains = true;

                            if (contains == false)
                                return false;

                            contains = false;

                            // The last field sets the result directly. A study with no institution
                            // number fails a non-empty list, and an empty list leaves contains
                            // true.
                            if (institutions.Count > 0)
                            {
                                if (study.Institution != null)
                                {
                                    contains = institutions.Contains(study.Institution.Value);
                                }
                            }
                            else contains = true;
                        }

                        // True only when every field passed. False when a target set had no value
                        // or the institution number did not match.
                        return contains;
                    }
                    else
                    {
                        // Both Targets.All flags were set.
                        return true;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Applies the same rules as CanSeeStudyWithOutShare, with share lookups through the
        /// handler added at two points. The first is for the share guest account by access key. The
        /// second is for shares addressed to the account, role and institution when targets would
        /// otherwise limit access.
        /// </summary>
        public static bool CanSeeStudy(this IApiHandler handler, Account account, Role role, Institution institution, Study study, string accessKey)
        {
            // Unlike the other method, this one calls the handler below, so the null check also
            // guards those lookups.
            if (handler == null)
                return false;

            if (study == null)
                return false;

            if (account == null)
                return false;



            string studyModality = " " + study.ModalitiesInStudy + " ";
            string studyBodyPart = " " + study.BodyPartsInStudy + " ";

            // For the share guest account with an access key, a non-null study share for this key
            // and StudyInstanceUID allows the study outright. If neither a study nor a patient
            // share is found, the guest continues to the authority checks below.
            if (!string.IsNullOrEmpty(accessKey) && account.Id == "sonicdicom_share_guest")
            {
                if (handler.FindEnableShareStudyFromAccessKey(accessKey, study.StudyInstanceUID) != null)
                {
                    return true;
                }


                // A patient share for the key and PatientID allows the study when its Modality
                // array is empty, or when one of its entries is a token of the study's modalities.
                // Otherwise it denies here without trying the later rules.
                SharePatient patient = handler.FindEnableSharePatientsFromAccessKey(accessKey, study.PatientID);
                if (patient != null)
                {
                    if (patient.Modality.Length > 0)
                    {
                        foreach (string mod in patient.Modality)
                        {
                            if (studyModality.Contains(" " + mod + " "))
                                return true;
                        }

                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

            }

            // Authority handling matches the method above: 0 denies, 1 allows, and other values
            // need a role and institution.
            if (account.Authority == 0)
            {
                return false;
            }
            else if (account.Authority == 1)
            {
                return true;
            }
            else
            {
                if (role == null)
                    return false;

                if (institution == null)
                    return false;

                // Share lookups for a named account happen only inside this branch, so when both
                // Targets.All flags are set no share lookup is made.
                if (institution.Targets.All == false ||
                    role.Targets.All == false)
                {
                    // The referring-physician match is tried before any share lookup and grants
                    // access on its own.
                    if (!string.IsNullOrEmpty(account.ReferringPhysicianName) &&
                        study.ReferringPhysicianName == account.ReferringPhysicianName)
                    {
                        return true;
                    }

                    // A non-null study share addressed to this account id, role number and
                    // institution number for the StudyInstanceUID grants access.
                    if(handler.FindEnableShareStudiesFromTo(account.Id, role.No, institution.No, study.StudyInstanceUID) != null)
                    {
                        return true;
                    }

                    // Empty or null modality entries are skipped. If no real entry remains, the
                    // patient share allows any study of that patient. Unlike the guest path, a
                    // share whose modalities all miss the study does not deny, and control falls
                    // through to the target rules.
                    SharePatient patient = handler.FindEnableSharePatientsFromTo(account.Id, role.No, institution.No, study.PatientID);
                    if (patient != null)
                    {
                        // Stays true until a non-empty modality is seen.
                        bool noMod = true;
                        foreach (string mod in patient.Modality)
                        {
                            if (!string.IsNullOrEmpty(mod))
                            {                            
                                if (studyModality.Contains(" " + mod + " "))
                                    return true;

                                // Once a real modality has been checked and missed, the share no
                                // longer allows every study, though a later entry may still match.
                                noMod = false;
                            }
                        }

                        if (noMod)
                            return true;
                    }

                    // From here the target merge and matching repeat CanSeeStudyWithOutShare step
                    // by step. Change both together to keep the two methods giving the same answer
                    // for unshared studies.
                    bool contains = false;
                    if (institution.Targets.HasValue && role.Targets.HasValue)
                    {
                        List<string> modalities = new List<string>();
                        List<string> institutionNames = new List<string>();
                        List<string> aetitles = new List<string>();
                        List<string> bodyParts = new List<string>();
                        List<int> institutions = new List<int>();
                        bool disjoint = false;

                        // A role with Targets.All defers to the institution's lists, which must
                        // restrict here because both flags being set returned earlier.
                        if (role.Targets.All)
                        {
                            if (!institution.Targets.Modality.IsNullOrEmptyArray())
                                modalities.AddRange(institution.Targets.Modality);

                            if (!institution.Targets.InstitutionName.IsNullOrEmptyArray())
                                institutionNames.AddRange(institution.Targets.InstitutionName);

                            if (!institution.Targets.AETitle.IsNullOrEmptyArray())
                                aetitles.AddRange(institution.Targets.AETitle);

                            if (!institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
                                bodyParts.AddRange(institution.Targets.BodyPartExamined);

                            if (!institution.Targets.Institution.IsNullOrEmptyArray())
                                institutions.AddRange(institution.Targets.Institution);
                        }
                        else
                        {
                            // Role lists are intersected with institution lists when both
                            // restrict, and either one is used alone otherwise. For example, role
                            // [CT] with institution [CT, US] gives [CT].
                            if(!role.Targets.Modality.IsNullOrEmptyArray())
                            {
                                if (institution.Targets.All || institution.Targets.Modality.IsNullOrEmptyArray())
                                {
                                    modalities.AddRange(role.Targets.Modality);
                                }
                                else
                                {
                                    foreach (string target in role.Targets.Modality)
                                    {
                                        if (institution.Targets.Modality.Contains(target))
                                            modalities.Add(target);

                                    }
                                    // An empty intersection marks the field as disjoint so it
                                    // cannot pass as unrestricted.
                                    disjoint |= modalities.Count == 0;
                                }
                            }
                            else if (!institution.Targets.Modality.IsNullOrEmptyArray())
                            {
                                modalities.AddRange(institution.Targets.Modality);
                            }


                            if (!role.Targets.InstitutionName.IsNullOrEmptyArray())
                            {
                                if (institution.Targets.All || institution.Targets.InstitutionName.IsNullOrEmptyArray())
                                {
                                    institutionNames.AddRange(role.Targets.InstitutionName);
                                }
                                else
                                {
                                    foreach (string target in role.Targets.InstitutionName)
                                    {
                                        if (institution.Targets.InstitutionName.Contains(target))
                                            institutionNames.Add(target);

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
                                    aetitles.AddRange(role.Targets.AETitle);
                                }
                                else
                                {
                                    foreach (string target in role.Targets.AETitle)
                                    {
                                        if (institution.Targets.AETitle.Contains(target))
                                            aetitles.Add(target);

                                    }
                                    disjoint |= aetitles.Count == 0;
                                }

                            }
                            else if (!institution.Targets.AETitle.IsNullOrEmptyArray())
                            {
                                aetitles.AddRange(institution.Targets.AETitle);
                            }


                            if (!role.Targets.BodyPartExamined.IsNullOrEmptyArray())
                            {
                                if (institution.Targets.All || institution.Targets.BodyPartExamined.IsNullOrEmptyArray())
                                {
                                    bodyParts.AddRange(role.Targets.BodyPartExamined);
                                }
                                else
                                {
                                    foreach (string target in role.Targets.BodyPartExamined)
                                    {
                                        if (institution.Targets.BodyPartExamined.Contains(target))
                                            bodyParts.Add(target);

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
                                    institutions.AddRange(role.Targets.Institution);
                                }
                                else
                                {
                                    foreach (int target in role.Targets.Institution)
                                    {
                                        if (institution.Targets.Institution.Contains(target))
                                            institutions.Add(target);
                                    }
                                    disjoint |= institutions.Count == 0;
                                }
                            }
                            else if (!institution.Targets.Institution.IsNullOrEmptyArray())
                            {
                                institutions.AddRange(institution.Targets.Institution);
                            }
                        }

                        // Denies when any field was disjoint or when no field ended up restricted
                        // at all.
                        if (disjoint || modalities.Count == 0 && institutionNames.Count == 0 && aetitles.Count == 0 && bodyParts.Count == 0 && institutions.Count == 0)
                        {
                            return false;
                        }

                        // Each non-empty list must hold at least one value that the study matches,
                        // checked in the order modality, institution name, AE title, body part,
                        // institution number.
                        if (modalities.Count > 0)
                        {
                            foreach (string target in modalities)
                            {
                                if (studyModality.Contains(" " + target + " "))
                                    contains = true;
                            }
                        }
                        else contains = true;

                        if (contains == false)
                            return false;

                        // Cleared so the next field starts unmatched.
                        contains = false;

                        if (institutionNames.Count > 0)
                        {
                            foreach (string target in institutionNames)
                            {
                                if (study.InstitutionName == target)
                                    contains = true;
                            }
                        }
                        else contains = true;

                        if (contains == false)
                            return false;

                        contains = false;

                        if (aetitles.Count > 0)
                        {
                            foreach (string target in aetitles)
                            {
                                if (study.AETitle == target)
                                    contains = true;
                            }
                        }
                        else contains = true;

                        if (contains == false)
                            return false;

                        contains = false;

                        if (bodyParts.Count > 0)
                        {
                            foreach (string target in bodyParts)
                            {
                                // Matches whole tokens of the padded body-part string. For
                                // example, "CHEST" matches " HEAD CHEST " but not " CHESTWALL ".
                                if (studyBodyPart.Contains(" " + target + " "))
                                    contains = true;
                            }
                        }
                        else contains = true;

                        if (contains == false)
                            return false;

                        contains = false;

                        // A null study institution number leaves contains false, so a restricted
                        // institution list denies it.
                        if (institutions.Count > 0)
                        {
                            if (study.Institution != null)
                            {
                                contains = institutions.Contains(study.Institution.Value);
                            }
                        }
                        else contains = true;
                    }

                    // False also covers target sets without a value, where no list was built.
                    return contains;
                }
                else
                {
                    // Both Targets.All flags were set, so neither referring physician nor shares
                    // were consulted.
                    return true;
                }
                
            }
        }
    }
}
