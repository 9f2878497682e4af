/*
 * Writes and reads length-prefixed frames on a stream, so the control link can carry whole
 * messages over TCP, which delivers only a byte stream. The integers go through BitConverter, so
 * byte order is that of the machine.
 */
using System;
using System.IO;
using Prirorio.Network.DataContracts;

namespace Prirorio.Network
{
    /// <summary>
    /// Frames of the manager control link: int32 command, int32 status, int32 body size, body.
    /// </summary>
    public static class ControlFrame
    {
        public const int HeaderSize = 12;

        public static void Write(Stream stream, NetCommand command, int status, byte[] body)
        {
            // A null body is sent as a bare 12-byte header with size 0.
            body = body ?? new byte[0];
            var frame = new byte[HeaderSize + body.Length];
            BitConverter.GetBytes((int)command).CopyTo(frame, 0);
            BitConverter.GetBytes(status).CopyTo(frame, 4);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 8);
            body.CopyTo(frame, HeaderSize);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Returns the body, or null when the peer has closed the link.
        /// </summary>
        public static byte[] Read(Stream stream, out NetCommand command, out int status)
        {
            command = 0;
            status = 0;
            var header = ReadExactly(stream, HeaderSize);
            if (header == null)
                return null;
            command = (NetCommand)BitConverter.ToInt32(header, 0);
            status = BitConverter.ToInt32(header, 4);
            // For example, a size field of 5 reads exactly 5 more bytes, and a size of 0 gives an
            // empty array. A peer that closes partway through the body also yields null.
            return ReadExactly(stream, BitConverter.ToInt32(header, 8));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                // Stream.Read may return fewer bytes than asked, so the loop goes on until count
                // is reached; a return of 0 means the stream has ended.
                var length = stream.Read(buffer, read, count - read);
                if (length == 0)
                    return null;
                read += length;
            }
            return buffer;
        }
    }
}
