/*
 * Abstract producer of a byte array from an Instance and file paths that reports through a
 * callback taking two ints and an Exception; subclasses implement Create.
 */
using System;

namespace CALVATIA.DSP
{
    public abstract class DICOMCreator
    {
        #region Methods

        public abstract byte[] Create(Entities.Instance instance, string[] files, Action<int, int, Exception> progress);

        #endregion

        #region Properties

        public string ImplemantationClassUID { get; set; }

        public string ImplemantationVersionName { get; set; }

        #endregion
    }
}
