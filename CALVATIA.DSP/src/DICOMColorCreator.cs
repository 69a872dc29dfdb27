/*
 * Converts one or more raster image files into a single color DICOM file held in memory and
 * returns its bytes. Create reads the first image to fix the frame size, then adds elements group
 * by group (file meta 0002, then 0008, 0010, 0018, 0020, 0028 and pixel data 7FE0) to one
 * ElementSet. Each group's length element is appended only after that group's other elements,
 * because it is computed from what the set already holds. GetPixels turns each bitmap into packed
 * interleaved RGB bytes, and every further file is copied in as the next frame.
 */
using System;
using System.Linq;
using CALVATIA.DSP.Entities;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Util;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Builds a multi-frame 8-bit RGB DICOM object from image files, using the implementation class
    /// UID and version name given to the constructor for the file meta header.
    /// </summary>
    public class DICOMColorCreator : DICOMCreator
    {
        public DICOMColorCreator(string implementationClass, string implementationVersion)
        {
            this.ImplemantationClassUID = implementationClass;
            this.ImplemantationVersionName = implementationVersion;
        }

        /// <summary>
        /// Every file must be a raster image with the first file's width and height: Rows, Columns
        /// and every frame offset come from the first image. progress is called without a null
        /// check, so it must be supplied.
        /// </summary>
        public override byte[] Create(Instance instance, string[] files, Action<int, int, Exception> progress)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            if (files == null || files.Length == 0) throw new ArgumentNullException(nameof(files));

            int actualWidth = 0, actualHeight = 0;
            byte[] buffer = null;
            // The cast to Bitmap below only succeeds for raster images. The first image is decoded
            // here and its pixels are kept as frame 0.
            using (var image = System.Drawing.Image.FromFile(files[0]))
            {
                actualWidth = image.Width;
                actualHeight = image.Height;
                buffer = GetPixels((System.Drawing.Bitmap)image);
            }

            if (buffer == null) throw new NullReferenceException("data");

            // Meta인코딩, 파일에 저장되는 Encoding
            var endian = IO.Endian.Little;
            // endian and vrEncoding are used only for the Pixel Data element built by hand further
            // down; every other element gets its encoding from tsuid through ElementCreator.
            var vrEncoding = VREncoding.Explicit;
            var tsuid = TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN;

            // 이미지, 시리즈 전송법
            // 무조건 Little Endian으로
            var set = new ElementSet();

            #region SpecificCharacterSet

            string defaultSpecificCharacterSet = "ISO 2022 IR 6";
            // Splits a multi-valued character set on backslashes, for example "ISO 2022 IR 6\ISO
            // 2022 IR 149" becomes two values. A null, empty or all-backslash value falls back to
            // the single default.
            string[] charSet = instance.SpecificCharacterSet?.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (charSet == null || charSet.Length == 0)
            {
                charSet = new string[] { defaultSpecificCharacterSet };
            }
            else
            {
                // String elements are encoded with the full original value, backslashes included,
                // while the split array is only what gets written into Specific Character Set.
                defaultSpecificCharacterSet = instance.SpecificCharacterSet;
            }

            #endregion

            var imageType = new string[] { "ORIGINAL", "PRIMARY" };

            ElementCreator creator = new ElementCreator(Tag.FILE_META_INFORMATION_VERSION, tsuid);
            Element e, e2;

            #region Group 0002

            e = creator.Create(false, new FileMetaInformationVersion().ToBinary());
            set.Add(e);

            creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_CLASS_UID, tsuid);
            // The same SOP class UID must also be written as SOP Class UID in the dataset below,
            // and SOPInstanceUID likewise appears in both places, so the meta header and dataset
            // agree.
            set.Add(creator.Create(new UID("1.2.840.10008.5.1.4.1.1.7")));

            creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, tsuid);
            set.Add(creator.Create(new UID(instance.SOPInstanceUID)));

            creator = new ElementCreator(Tag.TRANSFER_SYNTAX_UID, tsuid);
            set.Add(creator.Create(new UID(tsuid)));

            creator = new ElementCreator(Tag.IMPLEMENTATION_CLASS_UID, tsuid);
            set.Add(creator.Create(new UID(this.ImplemantationClassUID)));

            creator = new ElementCreator(Tag.IMPLEMENTATION_VERSION_NAME, tsuid);
            // The version name is always encoded with the default repertoire, whatever character
            // set the instance uses.
            set.Add(creator.Create("ISO 2022 IR 6", StringVR.SH, this.ImplemantationVersionName));

            // Source AE title is optional and is written only when the instance has one.
            if (!string.IsNullOrEmpty(instance.AETitle))
            {
                creator = new ElementCreator(Tag.SOURCE_APPLICATION_ENTITY_TITLE, tsuid);
                e = creator.Create(new ApplicationEntity(instance.AETitle));
                set.Add(e);
            }

            creator = new ElementCreator(0x0002, 0x0000, tsuid);
            // Group length for 0002 is computed over the meta elements added so far, so any new
            // meta element must be added above this line.
            set.Add(creator.Create(set.GetGroupLength(0x0002)));

            #endregion

            #region
            // 지정한 characterset인데 값이 없는 경우는 defaultSpecificCharacterSet의 값으로 대체한다.
            creator = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, tsuid);
            set.Add(creator.Create(charSet.Select(x => new CodeString(x, true)).ToArray()));

            creator = new ElementCreator(Tag.IMAGE_TYPE, tsuid);
            set.Add(creator.Create(imageType.Select(x => new CodeString(x, true)).ToArray()));

            creator = new ElementCreator(Tag.SOP_CLASS_UID, tsuid);
            set.Add(creator.Create(new UID("1.2.840.10008.5.1.4.1.1.7")));

            creator = new ElementCreator(Tag.SOP_INSTANCE_UID, tsuid);
            set.Add(creator.Create(new UID(instance.SOPInstanceUID)));

            creator = new ElementCreator(Tag.STUDY_DATE, tsuid);
            set.Add(creator.Create(new Date(instance.StudyDate)));

            creator = new ElementCreator(Tag.SERIES_DATE, tsuid);
            set.Add(creator.Create(new Date(instance.SeriesDate)));

            creator = new ElementCreator(Tag.STUDY_TIME, tsuid);
            set.Add(creator.Create(new Time(instance.StudyTime)));

            creator = new ElementCreator(Tag.SERIES_TIME, tsuid);
            set.Add(creator.Create(new Time(instance.SeriesTime)));

            creator = new ElementCreator(Tag.ACCESSION_NUMBER, tsuid);
            // Free-text values such as accession number, names and descriptions are encoded with
            // the instance's character set string rather than the default one.
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.SH, instance.AccessionNumber));

            creator = new ElementCreator(Tag.MODALITY, tsuid);
            set.Add(creator.Create(new CodeString(instance.Modality)));

            creator = new ElementCreator(Tag.CONVERSION_TYPE, tsuid);
            set.Add(creator.Create(new CodeString("SD"))); // from image file

            creator = new ElementCreator(Tag.INSTITUTION_NAME, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.LO, instance.InstitutionName));

            creator = new ElementCreator(Tag.REFERRING_PHYSICIAN_NAME, tsuid);
            e = creator.Create(defaultSpecificCharacterSet, StringVR.PN, instance.ReferringPhysicianName);
            set.Add(e);

            creator = new ElementCreator(Tag.STUDY_DESCRIPTION, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.LO, instance.StudyDescription));

            creator = new ElementCreator(Tag.SERIES_DESCRIPTION, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.LO, instance.SeriesDescription));

            creator = new ElementCreator(Tag.PERFORMING_PHYSICIAN_NAME, tsuid);
            e = creator.Create(defaultSpecificCharacterSet, StringVR.PN, instance.PerformingPhysicianName);
            set.Add(e);

            #endregion

            #region Group 0008

            creator = new ElementCreator(0x0008, 0x0000, tsuid);
            // Computed here, after all group 0008 elements above have been added, so the length
            // covers all of them.
            set.Add(creator.Create(set.GetGroupLength(0x0008)));

            #endregion

            #region Group 0010

            creator = new ElementCreator(Tag.PATIENT_NAME, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.PN, instance.PatientName));

            creator = new ElementCreator(Tag.PATIENT_ID, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.LO, instance.PatientID));

            creator = new ElementCreator(Tag.PATIENT_BIRTH_DATE, tsuid);
            set.Add(creator.Create(new Date(instance.PatientBirthDate)));

            creator = new ElementCreator(Tag.PATIENT_SEX, tsuid);
            set.Add(creator.Create(new CodeString(instance.PatientSex, true)));


            // Patient Age is written only when it parses as a valid age string; otherwise the
            // element is left out rather than written empty or invalid.
            if (!string.IsNullOrEmpty(instance.PatientAge) && CALVATIA.DICOM3.AgeString.TryParse(instance.PatientAge, out AgeString age))
            {
                creator = new ElementCreator(Tag.PATIENT_AGE, tsuid);
                set.Add(creator.Create(new AgeString(instance.PatientAge)));
            }

            creator = new ElementCreator(Tag.PATIENT_COMMENTS, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, TextVR.LT, instance.PatientComments));

            creator = new ElementCreator(0x0010, 0x0000, tsuid);
            // Group 0010 length is taken after Patient Comments, the last 0010 element.
            set.Add(creator.Create(set.GetGroupLength(0x0010)));

            #endregion

            #region Group 0018

            creator = new ElementCreator(Tag.BODY_PART_EXAMINED, tsuid);
            set.Add(creator.Create(new CodeString(instance.BodyPartExamined, true)));

            creator = new ElementCreator(0x0018, 0x0000, tsuid);
            set.Add(creator.Create(set.GetGroupLength(0x0018)));


            #endregion

            #region Group 0020

            creator = new ElementCreator(Tag.STUDY_INSTANCE_UID, tsuid);
            set.Add(creator.Create(new UID(instance.StudyInstanceUID)));

            creator = new ElementCreator(Tag.SERIES_INSTANCE_UID, tsuid);
            set.Add(creator.Create(new UID(instance.SeriesInstanceUID)));

            creator = new ElementCreator(Tag.STUDY_ID, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, StringVR.SH, instance.StudyID));

            creator = new ElementCreator(Tag.SERIES_NUMBER, tsuid);
            // Series and instance numbers are written as their decimal text, as Integer String
            // requires.
            set.Add(creator.Create(new IntegerString(instance.SeriesNumber.ToString())));

            creator = new ElementCreator(Tag.INSTANCE_NUMBER, tsuid);
            set.Add(creator.Create(new IntegerString(instance.InstanceNumber.ToString())));

            creator = new ElementCreator(0x0020, 0x0000, tsuid);
            set.Add(creator.Create(set.GetGroupLength(0x0020)));

            #endregion

            #region Group 0028


            creator = new ElementCreator(Tag.SAMPLES_PER_PIXEL, tsuid);
            // Three samples with planar configuration 0 mean interleaved R,G,B per pixel, which is
            // the layout GetPixels produces.
            set.Add(creator.Create(false, (ushort)3));

            creator = new ElementCreator(Tag.PHOTOMETRIC_INTERPRETATION, tsuid);
            set.Add(creator.Create(defaultSpecificCharacterSet, new CodeString("RGB", true)));

            creator = new ElementCreator(Tag.PLANAR_CONFIGURATION, tsuid);
            set.Add(creator.Create(false, (ushort)0));

            // Number of Frames is written only for more than one file; a single image is a plain
            // single-frame object.
            if (files.Length > 1)
            {
                creator = new ElementCreator(Tag.NUMBER_OF_FRAMES, tsuid);
                set.Add(creator.Create(new IntegerString(files.Length)));
            }

            creator = new ElementCreator(Tag.ROWS, tsuid);
            // Rows and Columns are 16-bit values, so image dimensions above 65535 would be
            // truncated by the cast.
            set.Add(creator.Create(false, (ushort)actualHeight));

            creator = new ElementCreator(Tag.COLUMNS, tsuid);
            set.Add(creator.Create(false, (ushort)actualWidth));

            // 8 bits allocated and stored with high bit 7 and unsigned pixel representation match
            // the one byte per channel GetPixels produces.
            creator = new ElementCreator(Tag.BITS_ALLOCATED, tsuid);
            set.Add(creator.Create(false, (ushort)8));

            creator = new ElementCreator(Tag.BITS_STORED, tsuid);
            set.Add(creator.Create(false, (ushort)8));

            creator = new ElementCreator(Tag.HIGH_BIT, tsuid);
            set.Add(creator.Create(false, (ushort)7));

            creator = new ElementCreator(Tag.PIXEL_REPRESENTATION, tsuid);
            set.Add(creator.Create(false, (ushort)0));

            creator = new ElementCreator(0x0028, 0x0000, tsuid);
            set.Add(creator.Create(set.GetGroupLength(0x0028)));

            #endregion

            #region Group 7FE0

            // Frames are stored back to back, each width × height × 3 bytes. An odd total is
            // padded by one zero byte because DICOM value lengths must be even, for example
            // 3×3×3×1 = 27 becomes 28.
            var length = actualWidth * actualHeight * 3 * files.Length;
            if (length % 2 != 0) length++;
            var array = new byte[length];
            // Frame 0 goes at offset 0 from the image read at the start.
            Buffer.BlockCopy(buffer, 0, array, 0, buffer.Length);

            if (files.Length > 1)
            {
                for (int i = 1; i < files.Length; i++)
                {
                    // Progress is reported as (total files, index) before each further frame is
                    // loaded, so frame 0 is never reported and the last call carries files.Length
                    // - 1. A single file gets one (1, 1) call instead.
                    progress(files.Length, i, null);
                    using (var image = System.Drawing.Image.FromFile(files[i]))
                    {
                        buffer = GetPixels((System.Drawing.Bitmap)image);
                        // Frame i starts at width × height × 3 × i; for 4×2 images frame 2 starts
                        // at byte 48.
                        Buffer.BlockCopy(buffer, 0, array, actualWidth * actualHeight * 3 * i, buffer.Length);
                    }
                }
            }
            else
            {
                progress(1, 1, null);
            }

            // Pixel data is built directly as an OB element whose length is the padded array size,
            // so the written length stays even.
            e2 = new Element((uint)Tag.PIXEL_DATA, endian, vrEncoding, VR.OB, (uint)array.Length, new BinaryData(array));
            set.Add(e2);

            creator = new ElementCreator(0x7FE0, 0x0000, tsuid);
            // The 7FE0 group length can only be computed once Pixel Data is in the set.
            set.Add(creator.Create(set.GetGroupLength(0x7FE0)));

            #endregion

            using (var ms = new System.IO.MemoryStream())
            {
                using (var writer = new ElementWriter(ms))
                {
                    // The DICOM magic number is written before the element set, and the writer is
                    // flushed so all bytes reach the stream.
                    writer.WriteMagicNumber();
                    writer.Write(set);
                    writer.Flush();
                }
                // MemoryStream.ToArray still works after the writer has closed the stream, so the
                // bytes are copied out here.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads the bitmap as packed 24-bit pixels, R,G,B per pixel and row after row with no
        /// padding, so one frame is width × height × 3 bytes.
        /// </summary>
        private static byte[] GetPixels(System.Drawing.Bitmap bitmap)
        {
            var width = bitmap.Width;
            var height = bitmap.Height;
            var rect = new System.Drawing.Rectangle(0, 0, width, height);
            // Locking with Format24bppRgb makes GDI+ hand back 24-bit data whatever the source
            // format, so the code below can assume three bytes per pixel.
            var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                // Stride covers one padded row and can be negative for bottom-up bitmaps, so its
                // absolute value sizes the row buffer. For width 3 a row holds 9 bytes of pixels
                // but the stride is 12.
                var row = new byte[Math.Abs(data.Stride)];
                var pixels = new byte[width * height * 3];
                for (int y = 0; y < height; y++)
                {
                    // Scan0 + y × Stride points at row y in top-down order for both positive and
                    // negative strides. Only the first width × 3 bytes of each copied row are
                    // used.
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < width; x++)
                    {
                        // GDI+ keeps 24-bit pixels in B,G,R order.
                        var o = (y * width + x) * 3;
                        pixels[o] = row[x * 3 + 2];
                        pixels[o + 1] = row[x * 3 + 1];
                        pixels[o + 2] = row[x * 3];
                    }
                }
                return pixels;
            }
            finally
            {
                // UnlockBits runs in finally so the bitmap is released even if copying throws.
                bitmap.UnlockBits(data);
            }
        }
    }
}
