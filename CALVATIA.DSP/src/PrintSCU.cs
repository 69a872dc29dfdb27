/*
 * Sends images to a DICOM print server as one grayscale print job over a single association. Send
 * checks the settings and config, then opens a TCP connection and negotiates the print contexts.
 * It queries the printer, creates a film session and then a film box, fills each image box with
 * 12-bit pixel data and each annotation box with text, prints the film box with N-ACTION, deletes
 * it, and releases the association through Release. UIDs returned by one step feed the next: the
 * film session UID goes into the film box request, and the box UIDs from the film box response
 * address the N-SET calls. Each failed DIMSE step returns a PrintResult that names that step.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Net.Entities;
using CALVATIA.DICOM3.Util;
using CALVATIA.DSP.Entities;
using CALVATIA.DSP.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Holds one PrintSetting and runs the whole print exchange on each Send call; every Send opens
    /// and closes its own socket and association.
    /// </summary>
    public class PrintSCU
    {
        public PrintSCU()
        {
        }

        /// <summary>
        /// Stores the setting without checking it; Send throws until a non-null setting is present.
        /// </summary>
        public PrintSCU(PrintSetting printSetting)
        {
            PrintSetting = printSetting;
        }

        /// <summary>
        /// Supplies the printer's IP address, port and both AE titles; Send reads it at the start
        /// of each call.
        /// </summary>
        public PrintSetting PrintSetting { get; set; }

        /// <summary>
        /// Sends an A-RELEASE request and waits for the reply on a pool thread. When the reply
        /// arrives, the handler sets running to 0 and the loop ends; otherwise running counts the
        /// one-second sleeps from 1 and the loop stops when it reaches 10, after about nine
        /// seconds. The method returns in both cases and does not report which one happened.
        /// </summary>
        private async Task Release(SCU scu)
        {
            await Task.Run(() =>
            {
                int running = 1;

                // The handler is attached before SendReleaseRequest so that a reply arriving at
                // once is still seen.
                scu.ReceiveReleaseResponse += (s, e) => 
                {
                    running = 0;
                };

                scu.SendReleaseRequest();
                while (running > 0 && running < 10)
                {
                    Thread.Sleep(1000);
                    running++;
                }
            });
        }

        /// <summary>
        /// Runs one print job and returns its outcome. A missing PrintSetting, config or image list
        /// throws, and a rejected association throws AssociateRejectException; DIMSE failures
        /// return a PrintResult instead. The network calls are synchronous, so the method first
        /// yields at the final Release. specificCharacterSets is used only for the annotation
        /// boxes.
        /// </summary>
        public async Task<PrintResult> Send(PrintConfig config, string[] specificCharacterSets)
        {
            if (PrintSetting == null)
            {
                throw new NullReferenceException("PrintSetting");
            }

            if (config == null)
            {
                throw new NullReferenceException("config");
            }

            // An empty image array is refused just like a null one.
            if (config.Images == null || config.Images.Length == 0)
            {
                throw new NullReferenceException("config.Images");
            }

            // IPAddress.Parse takes only an address literal, not a host name, and the socket below
            // is created for InterNetwork, so the setting has to hold an IPv4 address.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(PrintSetting.IPAddress), PrintSetting.Port);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Both buffers are set to 0x2000000 bytes, which is 32 MiB. NoDelay turns off
                // Nagle batching, so short request PDUs go out at once.
                socket.SendBufferSize = 0x2000000;
                socket.ReceiveBufferSize = 0x2000000;
                socket.NoDelay = true;

                // Connect blocks the calling thread, and a refused connection surfaces as an
                // exception from Send.
                socket.Connect(endPoint);

                // The SCU is disposed before the socket it wraps, on every return or exception
                // below.
                using (SCU scu = new SCU(socket))
                {
                    // Proposes two presentation contexts, both in Implicit VR Little Endian. ID 1
                    // is the Basic Grayscale Print Management Meta SOP Class, and ID 3 is the
                    // Basic Annotation Box. The IDs are odd because association negotiation
                    // requires that. The annotation N-SET uses context ID 3, and every other
                    // request below uses context ID 1.
                    var association = new AssociateRequest();
                    var prc = new AssociateRQPresentationContext();
                    prc.PresentationContextID = 0x01;
                    prc.AbstractSyntaxUID = new UID("1.2.840.10008.5.1.1.9");
                    prc.TransferSyntaxUIDs.Add(new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN));
                    association.AssociateRQPresentationContexts.Add(prc);

                    prc = new AssociateRQPresentationContext();
                    prc.PresentationContextID = 0x03;
                    prc.AbstractSyntaxUID = new UID("1.2.840.10008.5.1.1.15");
                    prc.TransferSyntaxUIDs.Add(new UID(TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN));
                    association.AssociateRQPresentationContexts.Add(prc);

                    association.CalledAETitle = new ApplicationEntity(PrintSetting.CalledAETitle);
                    association.CallingAETitle = new ApplicationEntity(PrintSetting.CallingAETitle);
                    association.ImplementationClassUID = new UID("1.2.392.100224.1.2001.100.5");
                    association.ImplementationVersionName = "3.0";

                    // Only Reject and Acknowledge are handled; any other response type skips all
                    // print steps and falls through to the AssociationReject return at the end.
                    AssociateResponse response = scu.SendAssociateRequest(association);
                    if (response.ResponseType == AssociateResponseType.Reject)
                    {
                        AssociateReject reject = response as AssociateReject;
                        // Result, source and reason from the reject PDU are passed on, so the
                        // caller can tell who refused the association and why.
                        throw new AssociateRejectException(reject.Result, reject.Source, reject.Reason);
                    }

                    string filmSessionInstanceUID = "";
                    string filmBoxInstanceUID = "";
                    if (response.ResponseType == AssociateResponseType.Acknowledge)
                    {
                        // N-GET on the well-known Printer SOP Instance (class
                        // 1.2.840.10008.5.1.1.16, instance 1.2.840.10008.5.1.1.17) through context
                        // 1. Only status 0 lets the job continue, so warning statuses also stop it
                        // here.
                        ElementSet result = scu.SendNGetRequest(new UID("1.2.840.10008.5.1.1.16"), 0x01, new UID("1.2.840.10008.5.1.1.17"));
                        // The status element is read as numbers and its first value is taken;
                        // every response below is checked the same way.
                        int status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                        if (status != 0)
                        {
                            return PrintResult.FailedToNGet;
                        }

                        // The film session attributes carry a single copy count of 1.
                        ElementSet es = new ElementSet();
                        ElementCreator ec = new ElementCreator(Tag.NUMBER_OF_COPIES, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        es.Add(ec.Create(new IntegerString(1)));

                        // N-CREATE of Basic Film Session (1.2.840.10008.5.1.1.1). new UID() is
                        // passed as the instance, and the UID actually used is read from the
                        // response.
                        result = scu.SendNCreateRequest(new UID("1.2.840.10008.5.1.1.1"), 1, new UID(), es);
                        status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                        if (status != 0)
                        {
                            return PrintResult.FailedToNCreate;
                        }

                        // The affected instance UID is the default. If the response data set has a
                        // Referenced Film Session Sequence (2010,0500), any Referenced SOP
                        // Instance UID in it replaces that default.
                        filmSessionInstanceUID = DataReader.Read(result[Tag.AFFECTED_SOP_INSTANCE_UID]).ToString();
                        if (scu.DataResponse != null && scu.DataResponse.Contains(0x20100500))
                        {
                            using (Stream ds = scu.DataResponse[0x20100500].Data.GetStream())
                            using (ElementReader er = new ElementReader(ds))
                            {
                                // Reads top-level elements until the stream ends. For each
                                // sequence, its items are scanned for Referenced SOP Instance UID
                                // (0008,1155), and the last match found wins.
                                while (ds.Length > ds.Position)
                                {
                                    Element e = er.Read();
                                    if (e.HasItems)
                                    {
                                        foreach (Element i in er.Read(e))
                                        {
                                            if ((int)i.Tag == 0x00081155)
                                            {
                                                filmSessionInstanceUID = DataReader.ReadString(i);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Without a session UID the film box cannot reference the session, so the
                        // job stops with an exception.
                        if (string.IsNullOrEmpty(filmSessionInstanceUID))
                        {
                            throw new NullReferenceException("filmSessionInstanceUID");
                        }

                        es = new ElementSet();
                        ec = new ElementCreator(Tag.IMAGE_DISPLAY_FORMAT, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        // PrintFormat goes straight into Image Display Format, which sets how many
                        // image boxes the printer creates for the film box.
                        es.Add(ec.Create(new CodeString(config.PrintFormat, true)));
                        ec = new ElementCreator(Tag.ANNOTATION_DISPLAY_FORMAT_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);

                        // The annotation format is sent only with annotation text, as a printer
                        // without annotation boxes refuses the attribute.
                        if (!string.IsNullOrEmpty(config.AnnotationText))
                        {
                            es.Add(ec.Create(new CodeString(config.AnnotationFormat)));
                        }

                        // Orientation and FilmSize are passed through as code strings without
                        // checking.
                        ec = new ElementCreator(Tag.FILM_ORIENTATION, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        es.Add(ec.Create(new CodeString(config.Orientation)));
                        ec = new ElementCreator(Tag.FILM_SIZE_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        es.Add(ec.Create(new CodeString(config.FilmSize)));
                        ec = new ElementCreator(Tag.MAGNIFICATION_TYPE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        // Magnification is fixed at CUBIC for every job.
                        es.Add(ec.Create(new CodeString("CUBIC")));

                        ec = new ElementCreator(Tag.REFERENCED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        Element Value1 = ec.Create(new UID("1.2.840.10008.5.1.1.1"));
                        ec = new ElementCreator(Tag.REFERENCED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        Element Value2 = ec.Create(new UID(filmSessionInstanceUID));

                        ec = new ElementCreator(Tag.REFERENCED_FILM_SESSION_SEQUENCE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        // The sequence holds one item with the film session class UID and the new
                        // session UID, which ties this film box to the session created above.
                        es.Add(ec.Create(true, ec.Create(true, Value1, Value2)));

                        // N-CREATE of Basic Film Box (1.2.840.10008.5.1.1.2) through context 1.
                        result = scu.SendNCreateRequest(new UID("1.2.840.10008.5.1.1.2"), 1, new UID(), es);
                        status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                        if (status != 0)
                        {
                            return PrintResult.FailedToNCreate;
                        }

                        // This UID is the target of the later N-ACTION and N-DELETE requests.
                        filmBoxInstanceUID = DataReader.Read(result[Tag.AFFECTED_SOP_INSTANCE_UID]).ToString();

                        List<string> imageBoxUIDs = new List<string>();
                        List<string> annotationBoxUIDs = new List<string>();

                        // The sequence is read from the response data set, scu.DataResponse. The
                        // image box UIDs are collected in the order the printer returns them, and
                        // image index i is written to imageBoxUIDs[i].
                        if (scu.DataResponse != null && scu.DataResponse.Contains(0x20100510))
                        {
                            using (Stream ds = scu.DataResponse[0x20100510].Data.GetStream())
                            using (ElementReader er = new ElementReader(ds))
                            {
                                while (ds.Length > ds.Position)
                                {
                                    Element e = er.Read();
                                    if (e.HasItems)
                                    {
                                        foreach (Element i in er.Read(e))
                                        {
                                            if ((int)i.Tag == 0x00081155)
                                            {
                                                imageBoxUIDs.Add(DataReader.ReadString(i));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // With no image boxes there is nowhere to put pixels, so this case throws
                        // an exception instead of returning a PrintResult.
                        if (imageBoxUIDs.Count == 0)
                        {
                            throw new NullReferenceException("imageBoxUIDs");
                        }

                        // Annotation box UIDs come from the Referenced Basic Annotation Box
                        // Sequence (2010,0520). Unlike image boxes, an empty list is allowed and
                        // simply skips the annotation step.
                        if (scu.DataResponse != null && scu.DataResponse.Contains(0x20100520))
                        {
                            using (Stream ds = scu.DataResponse[0x20100520].Data.GetStream())
                            using (ElementReader er = new ElementReader(ds))
                            {
                                while (ds.Length > ds.Position)
                                {
                                    Element e = er.Read();
                                    if (e.HasItems)
                                    {
                                        foreach (Element i in er.Read(e))
                                        {
                                            if ((int)i.Tag == 0x00081155)
                                            {
                                                annotationBoxUIDs.Add(DataReader.ReadString(i));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        for (int index = 0; index < config.Images.Length; index++)
                        {
                            PrintImage printImage = config.Images[index];
                            Image image = printImage.Image;

                            ElementSet boxSet = new ElementSet();
                            ec = new ElementCreator(Tag.IMAGE_BOX_POSITION, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            // Image Box Position is 1-based, so index 0 becomes position 1.
                            boxSet.Add(ec.Create(false, (ushort)(index + 1)));

                            // Requested Image Size is sent only for RealSize images whose
                            // horizontal spacing is neither 0 nor 1. It is width times spacing:
                            // 512 columns at 0.7 give 358.4, written as "358.40" because the F
                            // format with invariant culture uses two decimals and a dot.
                            if (printImage.RealSize)
                            {
                                if (printImage.Image.PixelSpacing.X != 0)
                                {
                                    if (image.PixelSpacing.X != 1)
                                    {
                                        double sizeX = image.Width * image.PixelSpacing.X;
                                        ec = new ElementCreator(Tag.REQUESTED_IMAGE_SIZE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                                        boxSet.Add(ec.Create(new DecimalString(sizeX.ToString("F", CultureInfo.InvariantCulture))));
                                    }
                                }
                            }

                            byte[] pixelData = null;
                            // The decoder always gets "ISO_IR 6", whatever specificCharacterSets
                            // holds.
                            using (PixelDataDecoder decoder = new PixelDataDecoder(image, new[] { "ISO_IR 6" }))
                            {
                                // Frame 0 uses DecodeFirstFrame. A later frame is found by
                                // counting decoded frames from 0, so FrameIndex 2 takes the third
                                // frame. An index past the last frame leaves pixelData null.
                                if (printImage.FrameIndex > 0)
                                {
                                    int frameIndex = 0;
                                    foreach (byte[] frame in decoder.DecodeFrames())
                                    {
                                        if (frameIndex == printImage.FrameIndex)
                                        {
                                            pixelData = frame;
                                            break;
                                        }

                                        frameIndex++;
                                    }
                                }
                                else
                                {
                                    pixelData = decoder.DecodeFirstFrame();
                                }
                            }

                            // This return happens before this image's N-SET, while the boxes for
                            // earlier images are already filled.
                            if (pixelData == null)
                            {
                                return PrintResult.FailedToCreateImage;
                            }

                            // 0xFFF, which is 4095, is the largest 12-bit value and is used when
                            // the image has no maxima. MaxValues and MinValues are indexed by
                            // FrameIndex, so each array has to reach the chosen frame.
                            int maxValue = 0xFFF;
                            if (image.MaxValues != null && image.MaxValues.Length > 0)
                            {
                                maxValue = image.MaxValues[printImage.FrameIndex]; 
                            }

                            int minValue = 0;
                            if (image.MinValues != null && image.MinValues.Length > 0)
                            {
                                minValue = image.MinValues[printImage.FrameIndex]; 
                            }

                            PrintFilter pf = new PrintFilter(image);
                            int finalX, finalY;
                            // The filter returns 12-bit MONOCHROME2 samples after windowing,
                            // inversion and flips.
                            ushort[] bm12 = pf.Get12BitMonocrome2(pixelData, printImage.WindowLevel.Width, printImage.WindowLevel.Center, maxValue, minValue, printImage.InvertColor, printImage.FlipHorizontal,
                                printImage.FlipVertical, out finalX, out finalY);

                            // Builds the single item of the Basic Grayscale Image Sequence. The
                            // pixel description matches the filter output: 16-bit words that hold
                            // 12 unsigned significant bits, with high bit 11.
                            List<Element> imSaq = new List<Element>();

                            ec = new ElementCreator(Tag.SAMPLES_PER_PIXEL, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(false, (ushort)1));

                            ec = new ElementCreator(Tag.PHOTOMETRIC_INTERPRETATION, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(new CodeString("MONOCHROME2")));

                            ec = new ElementCreator(Tag.ROWS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            // Rows and Columns are taken from the source image's Height and Width.
                            imSaq.Add(ec.Create(false, (ushort)image.Height));

                            ec = new ElementCreator(Tag.COLUMNS, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(false, (ushort)image.Width));

                            ec = new ElementCreator(Tag.BITS_ALLOCATED, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(false, (ushort)16));
                            ec = new ElementCreator(Tag.BITS_STORED, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(false, (ushort)12));
                            ec = new ElementCreator(Tag.HIGH_BIT, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(false, (ushort)11));
                            ec = new ElementCreator(Tag.PIXEL_REPRESENTATION, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(false, (ushort)0));

                            ec = new ElementCreator(Tag.PIXEL_DATA, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            imSaq.Add(ec.Create(true, bm12));

                            ec = new ElementCreator(Tag.ITEM, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            Item imageSequence = ec.Create(false, imSaq.ToArray());
                            ec = new ElementCreator(Tag.BASIC_GRAYSCALE_IMAGE_SEQUENCE, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                            boxSet.Add(ec.Create(false, imageSequence));

                            // N-SET on Basic Grayscale Image Box (1.2.840.10008.5.1.1.4) through
                            // context 1. A failure ends the whole job, and later images are not
                            // sent.
                            result = scu.SendNSetRequest(new UID("1.2.840.10008.5.1.1.4"), 1, new UID(imageBoxUIDs[index]), boxSet);
                            status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                            if (status != 0)
                            {
                                return PrintResult.FailedToNSet;
                            }
                        }

                        // Annotation boxes are filled only when the printer returned some and text
                        // is present; every box gets the same text at the same AnnotationPosition.
                        if (annotationBoxUIDs.Count > 0 && !string.IsNullOrEmpty(config.AnnotationText))
                        {
                            for (int index = 0; index < annotationBoxUIDs.Count; index++)
                            {
                                ElementSet boxSet = new ElementSet();
                                ec = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                                // The Specific Character Set element carries every entry of
                                // specificCharacterSets as a separate value.
                                boxSet.Add(ec.Create(specificCharacterSets.Select(s => new CodeString(s, true)).ToArray()));
                                ec = new ElementCreator(Tag.ANNOTATION_POSITION, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                                boxSet.Add(ec.Create(false, (ushort)config.AnnotationPosition));
                                ec = new ElementCreator(Tag.TEXT_STRING, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                                // Picks the set used to encode the text. Several sets are joined
                                // with backslashes, so "" and "ISO 2022 IR 87" give "\ISO 2022 IR
                                // 87". A single non-empty set is used as it is, and a single empty
                                // set falls back to ISO 2022 IR 6.
                                string charSet = "ISO 2022 IR 6";
                                if (specificCharacterSets.Length > 1)
                                {
                                    charSet = string.Join("\\", specificCharacterSets);
                                }
                                else if (!string.IsNullOrEmpty(specificCharacterSets[0]))
                                {
                                    charSet = specificCharacterSets[0];
                                }

                                // Text String is encoded as LO using the chosen character set.
                                boxSet.Add(ec.Create(charSet, StringVR.LO, config.AnnotationText));

                                result = scu.SendNSetRequest(new UID("1.2.840.10008.5.1.1.15"), 3, new UID(annotationBoxUIDs[index]), boxSet);
                                status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                                if (status != 0)
                                {
                                    return PrintResult.FailedToNSet;
                                }
                            }
                        }

                        // Builds the N-ACTION data set: one sequence item that names the film box
                        // class and instance, with print job ID "1".
                        List<Element> elementList = new List<Element>();

                        ec = new ElementCreator(Tag.REFERENCED_SOP_CLASS_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        elementList.Add(ec.Create(new UID("1.2.840.10008.5.1.1.2")));

                        ec = new ElementCreator(Tag.REFERENCED_SOP_INSTANCE_UID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        elementList.Add(ec.Create(new UID(filmBoxInstanceUID)));
                        ec = new ElementCreator(Tag.PRINT_JOB_ID, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        elementList.Add(ec.Create("ISO_IR 6", StringVR.SH, "1"));

                        ec = new ElementCreator(Tag.ITEM, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);

                        Item item = ec.Create(false, elementList.ToArray());
                        ElementSet printJob = new ElementSet();
                        ec = new ElementCreator(Tag.REFERENCED_PRINT_JOB_SEQUENCE_2100, TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN);
                        printJob.Add(ec.Create(false, item));

                        // Action type 1 on the Basic Film Box asks the printer to print that film
                        // box.
                        result = scu.SendNActionRequest(new UID("1.2.840.10008.5.1.1.2"), 1, new UID(filmBoxInstanceUID), 1, printJob);
                        status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                        if (status != 0)
                        {
                            return PrintResult.FailedToNAction;
                        }

                        // Only the film box is deleted; no N-DELETE is sent for the film session.
                        result = scu.SendNDeleteRequest(new UID("1.2.840.10008.5.1.1.2"), 1, new UID(filmBoxInstanceUID));
                        status = (int)DataReader.Read(result[Tag.STATUS]).ToDoubleArray()[0];
                        if (status != 0)
                        {
                            return PrintResult.FailedToNDelete;
                        }

                        // Release failures are written to the console and ignored, so a job that
                        // printed still reports Success.
                        try
                        {
                            await Release(scu);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                        }

                        return PrintResult.Success;
                    }
                }
            }

            // Reached only when the association response is neither Reject nor Acknowledge.
            return PrintResult.AssociationReject;
        }
    }
}
