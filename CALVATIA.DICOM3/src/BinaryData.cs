using System;
using System.IO;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 이진데이터를 표현하기 위한 클래스입니다.
    /// </summary>
    public class BinaryData : IBinaryData
    {
        /// <summary>
        /// Length 0 leaves Data null, which Length reports as 0.
        /// </summary>
        protected BinaryData() : this(0)
        {
        }

        /// <summary>
        /// 이진데이터를 표현합니다.
        /// </summary>
        /// <param name="length">데이터의 크기입니다.</param>
        /// <exception cref="System.FormatException">length가 짝수가 아닙니다.</exception>
        public BinaryData(UInt32 length)
        {
            // Odd lengths are rejected because element values must have even length; zero is
            // allowed.
            if (length > 0 && length % 2 != 0)
            {
                throw new FormatException("length");
            }

            if (length > 0)
            {
                Data = new byte[length];
            }
        }

        /// <summary>
        /// 이진데이터를 표현합니다.
        /// </summary>
        /// <param name="data">이진데이터입니다.</param>
        /// <exception cref="System.FormatException">data.Length가 짝수가 아닙니다.</exception>
        public BinaryData(byte[] data)
        {
            // A null array is accepted and treated as empty data.
            if (data != null && data.Length % 2 != 0)
            {
                throw new FormatException("data.Length");
            }

            Data = data;
        }

        /// <summary>
        /// 이진데이터를 byte[]형태로 내보냅니다.
        /// </summary>
        public byte[] Data
        {
            get;
        }

        /// <summary>
        /// 데이터의 크기를 내보냅니다.
        /// </summary>
        public UInt32 Length
        {
            get
            {
                if (Data != null)
                {
                    return (UInt32)Data.Length;
                }

                return 0;
            }
        }

        /// <summary>
        /// 데이터를 주어진 스트림으로 복사합니다.
        /// </summary>
        /// <param name="output">복사할 스트림</param>
        public void CopyTo(Stream output)
        {
            CopyTo(output, null);
        }

        /// <summary>
        /// 데이터를 주어진 스트림으로 복사합니다.
        /// </summary>
        /// <param name="output">복사할 스트림</param>
        /// <param name="buffer">복사시 사용할 버퍼입니다. 이 형식에서는 사용되지 않습니다.</param>
        public void CopyTo(Stream output, Byte[] buffer)
        {
            if (!output.CanWrite)
            {
                throw new ArgumentException("output.CanWrite");
            }

            if (Length > 0)
            {
                // The buffer argument is ignored because the bytes are already in memory.
                output.Write(Data, 0, Data.Length);
            }
        }

        /// <summary>
        /// 데이터를 Stream의 형태로 나타냅니다.
        /// </summary>
        /// <returns>데이터입니다.</returns>
        public Stream GetStream()
        {
            if (Length != 0)
            {
                // The returned stream wraps Data without copying, so it can't be resized and
                // writes through it change this object's bytes.
                return new MemoryStream(Data);
            }

            return new MemoryStream(0);
        }

        /// <summary>
        /// 데이터를 Stream의 형태로 나타냅니다.
        /// </summary>
        /// <param name="leaveOpen">반환스트림이 닫힐때 스트림의 사용을 종료할 것인지 여부입니다.</param>
        /// <returns>데이터입니다.</returns>
        public Stream GetStream(bool leaveOpen)
        {
            // leaveOpen has no effect because a memory stream owns nothing to release.
            return GetStream();
        }
    }
}
