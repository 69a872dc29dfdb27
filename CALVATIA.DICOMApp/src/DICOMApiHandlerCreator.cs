/*
 * Singleton factory exposed through Creator; both Create overloads return a new Model, and the
 * parameterless one generates a GUID string as the id.
 */
using CALVATIA.DSP;
using System;

namespace CALVATIA.DICOMApp
{
	public class DICOMApiHandlerCreator : IDICOMApiHandlerCreator
	{
		private static readonly DICOMApiHandlerCreator Instance = new DICOMApiHandlerCreator();

		public static IDICOMApiHandlerCreator Creator { get { return Instance; } }
		protected DICOMApiHandlerCreator() { }

		public IDICOMApiHandler Create()
		{
			return Create(Guid.NewGuid().ToString());
		}

		public IDICOMApiHandler Create(string id)
		{
			return new Model();
		}
	}
}
