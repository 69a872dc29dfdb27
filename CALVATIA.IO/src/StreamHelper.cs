using System;
using System.IO;

namespace CALVATIA.IO
{
    public static class StreamHelper
    {
        /// <summary>
        /// Copies length bytes from the input's current position to the output through buffer.
        /// </summary>
        public static void CopyTo(byte[] buffer, Stream input, Stream output, uint length)
        {
            var remaining = (long)length;
            while (remaining > 0)
            {
                var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read <= 0) throw new EndOfStreamException();
                output.Write(buffer, 0, read);
                remaining -= read;
            }
        }
    }
}
