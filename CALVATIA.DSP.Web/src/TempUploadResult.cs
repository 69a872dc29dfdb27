namespace CALVATIA.DSP.Web
{
	/// <summary>
	/// Answer of Images.TempUpload: whether the upload was kept, and the name it is fetched by.
	/// </summary>
	public class TempUploadResult
	{
		public TempUploadResult(bool result, string name)
		{
			Result = result;
			Name = name;
		}

		public bool Result { get; }

		public string Name { get; }
	}
}
