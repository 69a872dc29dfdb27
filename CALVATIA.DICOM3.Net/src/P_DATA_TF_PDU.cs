using CALVATIA.DICOM3.Net.Util;
using System.Collections.Generic;

namespace CALVATIA.DICOM3.Net
{
    public class P_DATA_TF_PDU : PDU
    {
        protected P_DATA_TF_PDU() { }
        public P_DATA_TF_PDU(byte[] data) : base(data) { }
        public override PDUType PDUType => PDUType.P_DATA_TF;
        /// <summary>
        /// Each access calls the reader again, starting from offset 0 of Data.
        /// </summary>
        public IEnumerable<PresentationDataValueItem> PresentationDataValueItems => DataTFItemReader.ReadPresentationDataValueItems(Data, 0);
    }
}
