using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Decodes the frames of an Image's pixel data. A decoded frame holds the stored values with the
    /// bits outside Bits Stored removed (sign-extended when Pixel Representation is 1), one or two
    /// bytes per sample little endian as Bits Allocated says, samples interleaved, and YBR_FULL
    /// turned into RGB. Native (uncompressed) pixel data is read from SourceFile at the PixelData
    /// offset; compressed transfer syntaxes are first decompressed by Debian's dcmtk tools into a
    /// temporary file. Decoding a frame also sets the image's MaxValues and MinValues for it.
    /// </summary>
    public class PixelDataDecoder : IDisposable
    {
        /// <summary>
        /// Tracks temporary files from Decompress that are not yet deleted; it is accessed only
        /// under its own lock.
        /// </summary>
        private readonly List<string> _tempFiles = new List<string>();

        public PixelDataDecoder(Image image)
            : this(image, null)
        {
        }

        /// <summary>
        /// Pixel data holds no text, so the character sets are not needed for decoding.
        /// </summary>
        public PixelDataDecoder(Image image, string[] specificCharacterSets)
        {
            Image = image;
        }

        private Image Image { get; }

        /// <summary>
        /// Frames are produced lazily. The temporary file is deleted when enumeration ends or its
        /// enumerator is disposed. Enumeration ends without error when the data holds fewer than
        /// NumberOfFrames whole frames.
        /// </summary>
        public IEnumerable<byte[]> DecodeFrames()
        {
            if (Image.PixelData < 0 || string.IsNullOrEmpty(Image.SourceFile))
                yield break;

            string tempFile = null;
            try
            {
                var source = Image;
                // Native syntaxes are read in place. Others are rewritten by a dcmtk tool into a
                // new file, whose attributes and pixel offset are read again.
                var tool = GetDecompressor(Image.TransferSyntaxUID);
                if (tool != null)
                {
                    tempFile = Decompress(tool);
                    using (var stream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        source = ImageReader.Read(stream);
                    }

                    if (source == null || source.PixelData < 0)
                        throw new InvalidDataException(tool[0] + " wrote no pixel data for " + Image.SourceFile);

                    source.SourceFile = tempFile;
                }

                // Dimensions come from the original image and bit depth from the file actually
                // read. For example, 512×512, 1 sample and 16 bits allocated give 524288 bytes per
                // frame.
                var frameLength = Image.Width * Image.Height * Image.SamplesPerPixel * ((source.BitsAllocated + 7) / 8);
                using (var stream = new FileStream(source.SourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var raw = new byte[frameLength];
                    for (int frame = 0; frame < Image.NumberOfFrames; frame++)
                    {
                        // Frames are read as contiguous blocks of frameLength bytes after the
                        // pixel data offset.
                        stream.Position = source.PixelData + (long)frame * frameLength;
                        var read = 0;
                        // Stream.Read may return fewer bytes than asked for, so it loops until the
                        // frame is full or the file ends.
                        while (read < frameLength)
                        {
                            var n = stream.Read(raw, read, frameLength - read);
                            if (n == 0)
                                break;
                            read += n;
                        }

                        if (read < frameLength)
                            yield break;

                        yield return Normalize(source, raw, frame);
                    }
                }
            }
            finally
            {
                if (tempFile != null)
                    DeleteTempFile(tempFile);
            }
        }

        /// <summary>
        /// Leaving the loop disposes the enumerator, which runs its finally block and deletes any
        /// temporary file.
        /// </summary>
        public byte[] DecodeFirstFrame()
        {
            foreach (var frame in DecodeFrames())
                return frame;

            return null;
        }

        /// <summary>
        /// Deletes files still on record, such as from enumerations never completed. A copy is
        /// iterated because DeleteTempFile removes entries.
        /// </summary>
        public void Dispose()
        {
            lock (_tempFiles)
            {
                foreach (var file in _tempFiles.ToArray())
                    DeleteTempFile(file);
            }
        }

        private byte[] Normalize(Image source, byte[] raw, int frame)
        {
            var samples = Image.SamplesPerPixel;
            var pixels = Image.Width * Image.Height;
            var bytesPerSample = (source.BitsAllocated + 7) / 8;
            if (bytesPerSample != 1 && bytesPerSample != 2)
                throw new NotSupportedException("Bits Allocated " + source.BitsAllocated);

            var bigEndian = source.TransferSyntaxUID == TransferSyntaxUID.EXPLICIT_VR_BIG_ENDIAN;
            var planar = samples > 1 && source.PlanarConfiguration == 1;
            // The top stored bit sits at High Bit, and the shift drops the bits below the stored
            // ones. For example, Bits Stored 12 with High Bit 15 gives a shift of 4.
            var shift = Math.Max(0, source.HighBit + 1 - source.BitsStored);
            var bitsStored = Math.Min(source.BitsStored, source.BitsAllocated);
            // With 12 bits stored, the mask is 0x0FFF.
            var mask = bitsStored >= 32 ? -1 : (1 << bitsStored) - 1;
            var signBit = 1 << (bitsStored - 1);
            var signed = source.PixelRepresentation == 1;

            var values = new int[pixels * samples];
            for (int p = 0; p < pixels; p++)
            {
                for (int s = 0; s < samples; s++)
                {
                    var index = planar ? s * pixels + p : p * samples + s;
                    int value;
                    if (bytesPerSample == 1)
                        value = raw[index];
                    else if (bigEndian)
                        value = (raw[index * 2] << 8) | raw[index * 2 + 1];
                    else
                        value = raw[index * 2] | (raw[index * 2 + 1] << 8);

                    value = (value >> shift) & mask;
                    // Sign extension: with 12 bits, 0x0FFF becomes -1.
                    if (signed && (value & signBit) != 0)
                        value -= 1 << bitsStored;

                    values[p * samples + s] = value;
                }
            }

            // YBR_FULL is converted so that three-sample output is RGB, with chroma centred on
            // half the range.
            if (samples == 3 && source.PhotometricInterpretation == "YBR_FULL")
                ToRgb(values, bytesPerSample == 1 ? 255 : (1 << bitsStored) - 1);

            var max = int.MinValue;
            var min = int.MaxValue;
            var output = new byte[values.Length * bytesPerSample];
            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (value > max)
                    max = value;
                if (value < min)
                    min = value;

                if (bytesPerSample == 1)
                {
                    output[i] = (byte)value;
                }
                else
                {
                    // Low byte first, so negative values keep their 16-bit two's complement form.
                    output[i * 2] = (byte)value;
                    output[i * 2 + 1] = (byte)(value >> 8);
                }
            }

            // Min and max are taken over every sample after colour conversion.
            SetMinMax(frame, max, min);

            return output;
        }

        private static void ToRgb(int[] values, int top)
        {
            // Zero chroma sits at the midpoint, for example 128 for 8-bit samples.
            var half = (top + 1) / 2;
            for (int i = 0; i < values.Length; i += 3)
            {
                double y = values[i], cb = values[i + 1] - half, cr = values[i + 2] - half;
                values[i + 0] = Clamp(y + 1.402 * cr, top);
                values[i + 1] = Clamp(y - 0.344136 * cb - 0.714136 * cr, top);
                values[i + 2] = Clamp(y + 1.772 * cb, top);
            }
        }

        private static int Clamp(double value, int top) => (int)Math.Max(0, Math.Min(top, Math.Round(value)));

        private void SetMinMax(int frame, int max, int min)
        {
            // The arrays are reallocated when their length no longer matches the frame count.
            lock (Image)
            {
                var count = Math.Max(1, Image.NumberOfFrames);
                if (Image.MaxValues == null || Image.MaxValues.Length != count)
                    Image.MaxValues = new int[count];
                if (Image.MinValues == null || Image.MinValues.Length != count)
                    Image.MinValues = new int[count];

                Image.MaxValues[frame] = max;
                Image.MinValues[frame] = min;
            }
        }

        /// <summary>
        /// The dcmtk tool and its options for a compressed transfer syntax; null for native ones.
        /// </summary>
        private static string[] GetDecompressor(string transferSyntaxUID)
        {
            switch (transferSyntaxUID)
            {
                case null:
                case "":
                case TransferSyntaxUID.IMPLICIT_VR_LITTLE_ENDIAN:
                case TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN:
                case TransferSyntaxUID.EXPLICIT_VR_BIG_ENDIAN:
                    return null;
                case TransferSyntaxUID.DEFLATED_EXPLICIT_VR_LITTLE_ENDIAN:
                    return new[] { "dcmconv", "+te +g" };
                case TransferSyntaxUID.RLE_LOSSLESS:
                    return new[] { "dcmdrle", "+te +g" };
                case TransferSyntaxUID.JPEG_LS_LOSSLESS:
                case TransferSyntaxUID.JPEG_LS_LOSSY:
                    return new[] { "dcmdjpls", "+te +g +px" };
            }

            // UIDs 1.2.840.10008.1.2.4.50 to .70 go to dcmdjpeg. Any other unlisted syntax is
            // rejected.
            if (transferSyntaxUID.StartsWith("1.2.840.10008.1.2.4.", StringComparison.Ordinal) &&
                int.TryParse(transferSyntaxUID.Substring("1.2.840.10008.1.2.4.".Length), out var number) &&
                number >= 50 && number <= 70)
            {
                return new[] { "dcmdjpeg", "+te +g +px" };
            }

            throw new NotSupportedException("Transfer Syntax " + transferSyntaxUID);
        }

        private string Decompress(string[] tool)
        {
            // The file is recorded before the tool runs, so Dispose removes it even if the tool
            // fails after creating it.
            var output = Path.Combine(Path.GetTempPath(), "dcm" + Guid.NewGuid().ToString("N") + ".dcm");
            lock (_tempFiles)
                _tempFiles.Add(output);

            var info = new ProcessStartInfo(tool[0], tool[1] + " \"" + Image.SourceFile + "\" \"" + output + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using (var process = Process.Start(info))
            {
                // Stdout is drained asynchronously while stderr is read to the end, so neither
                // pipe can fill and stall the tool.
                process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                // Both the exit code and the output file's presence are checked.
                if (process.ExitCode != 0 || !File.Exists(output))
                    throw new InvalidDataException(tool[0] + " failed for " + Image.SourceFile + ": " + error.Trim());
            }

            return output;
        }

        private void DeleteTempFile(string file)
        {
            // The entry is removed before deleting. An IOException leaves the file in place, no
            // longer tracked.
            lock (_tempFiles)
                _tempFiles.Remove(file);

            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        }
    }
}
