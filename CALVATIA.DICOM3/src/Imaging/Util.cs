using System;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Settings shared by the imaging work that runs in parallel.
    /// </summary>
    public static class Util
    {
        public static int ProcessorCount => Environment.ProcessorCount;

        public static ParallelOptions ParallelOptions => new ParallelOptions { MaxDegreeOfParallelism = ProcessorCount };
    }
}
