namespace DICOMApp
{
    /// <summary>
    /// Plain holder for an id and password pair; both stay null until set.
    /// </summary>
    public class ApiCredential
    {
        public string Id { get; set; }
        public string Password { get; set; }
    }
}
