namespace CALVATIA.DICOMApp
{
    /// <summary>
    /// The licence state License.GetLicenseStatus computes: the study and account limits, the
    /// period the key is valid for, and whether a registered key is in force.
    /// </summary>
    public class LicenseStatus
    {
        public uint LimitNumberOfStudies { get; set; }

        public ushort LimitNumberOfAccounts { get; set; }

        public string Period { get; set; }

        public bool Registered { get; set; }

        public bool EnableReportFunction { get; set; }

        public bool Enable3DFunction { get; set; }
    }
}
