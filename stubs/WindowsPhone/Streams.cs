// Stand-in for the Windows Phone 8.1 SDK: Windows.Storage.Streams' buffers and streams over bytes
// in memory, and the System.* extensions that turn them into .NET arrays and streams.
using System;
using System.IO;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public interface IInputStream : IDisposable
    {
    }

    public interface IRandomAccessStream : IInputStream
    {
        IInputStream GetInputStreamAt(ulong position);

        void Seek(ulong position);
    }

    internal sealed class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; private set; }
    }

    /// <summary>A file's bytes read at open, with a read position.</summary>
    internal sealed class ByteStream : IRandomAccessStream
    {
        public ByteStream(byte[] bytes, ulong position)
        {
            Bytes = bytes;
            Position = position;
        }

        public byte[] Bytes { get; private set; }

        public ulong Position { get; private set; }

        public IInputStream GetInputStreamAt(ulong position)
        {
            return new ByteStream(Bytes, position);
        }

        public void Seek(ulong position)
        {
            Position = position;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>A read-only view of the bytes from the stream's position on.</summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream)
        {
            var stream = (ByteStream)windowsRuntimeStream;
            var start = (int)Math.Min(stream.Position, (ulong)stream.Bytes.Length);
            return new MemoryStream(stream.Bytes, start, stream.Bytes.Length - start, false);
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ByteBuffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((ByteBuffer)source).Bytes.Clone();
        }
    }
}
