using System;
using System.IO;
using CALVATIA.IO;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Stream을 이용, 데이터를 표현하기 위한 클래스입니다.
    /// </summary>
    public class StreamData : IBinaryData, IDisposable
    {
        /// <summary>
        /// Passes null input, so this constructor always throws ArgumentNullException.
        /// </summary>
        protected StreamData() : this(null, 0, 0, false)
        {
        }

        /// <summary>
        /// Stream을 이용, 데이터를 표현합니다.
        /// </summary>
        /// <param name="input">데이터가 쓰여진 스트림</param>
        /// <param name="posision">입력 스트림상 데이터가 시작되는 위치</param>
        /// <param name="length">데이터의 길이</param>
        /// <param name="leaveOpen">개체가 Dispose될때 입력스트림의 사용을 종료할지의 여부</param>
        /// <exception cref="System.ArgumentNullException">input이 null입니다.</exception>
        public StreamData(Stream input, Int64 posision, UInt32 length, Boolean leaveOpen)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            if (!input.CanRead)
            {
                throw new ArgumentException("input.CanRead");
            }

            Stream = input;

            LeaveOpen = leaveOpen;

            Posision = posision;

            Length = length;
        }

        private Stream Stream
        {
            get;
        }

        /// <summary>
        /// 이진데이터의 스트림상 데이터 시작 위치를 나타냅니다.
        /// </summary>
        public Int64 Posision
        {
            get;
        }

        /// <summary>
        /// 바이너리 데이터의 크기를 나타냅니다.
        /// </summary>
        public UInt32 Length
        {
            get;
        }

        /// <summary>
        /// 데이터를 주어진 스트림으로 복사합니다.
        /// </summary>
        /// <param name="output">복사할 스트림</param>
        /// <param name="buffer">복사시 사용할 버퍼입니다.</param>
        /// <exception cref="System.ArgumentNullException">buffer가 null입니다.</exception>
        public void CopyTo(Stream output, Byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            // The shared stream is repositioned on every copy because other readers may have moved
            // it; concurrent use is not coordinated.
            if (Stream.Position != Posision)
            {
                Stream.Position = Posision;
            }

            StreamHelper.CopyTo(buffer, Stream, output, Length);
        }

        /// <summary>
        /// 데이터를 Stream의 형태로 나타냅니다.
        /// </summary>
        /// <returns>데이터입니다.</returns>
        public Stream GetStream()
        {
            // Range streams created here leave the underlying stream open when they are closed.
            return new ReadOnlyRangeStream(Stream, Posision, Length, true);
        }

        /// <summary>
        /// 데이터를 Stream의 형태로 나타냅니다.
        /// </summary>
        /// <param name="leaveOpen">반환스트림이 닫힐때 스트림의 사용을 종료할 것인지 여부입니다.</param>
        /// <returns>데이터입니다.</returns>
        public Stream GetStream(bool leaveOpen)
        {
            return new ReadOnlyRangeStream(Stream, Posision, Length, leaveOpen);
        }

        /// <summary>
        /// 개체가 Dispose될때 입력스트림의 사용을 종료할지의 여부를 나타냅니다.
        /// </summary>
        private bool LeaveOpen
        {
            get;
        }

        /// <summary>
        /// 개체의 사용이 끝났을때 스트림을 종료합니다.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Only closes the shared stream if this object was given ownership; a disposed
                    // instance still holds the closed stream.
                    if (Stream != null && !LeaveOpen)
                    {
                        Stream.Close();
                    }
                }

                _disposedValue = true;
            }
        }

        private bool _disposedValue = false;

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
