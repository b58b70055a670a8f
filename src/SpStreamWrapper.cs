/*
 * Exposes a .NET Stream through the COM IStream interface by translating each IStream call into
 * the matching Stream call and writing any requested out counts through the raw pointers the
 * caller passes. Read, Write, Seek, Commit and Stat are forwarded, while SetSize, CopyTo, Revert,
 * LockRegion, UnlockRegion and Clone throw NotSupportedException. The length of a seekable stream
 * is captured at construction and caps every later read; Write moves that end forward, so data
 * appended by other writers is not read through the wrapper. The wrapper owns the stream, and
 * Dispose disposes it.
 */
namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using ComTypes = System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// This file implements managed IStream interface. 
    /// Microsoft.Speech.Recognition.Grammar does not accept managed stream in 
    /// LoadGrammar() method. This class allows us to wrap a managed stream in an
    /// IStream before we pass the stream to the Grammar constructor.
    /// </summary>
    public class SpStreamWrapper : ComTypes.IStream, IDisposable
    {
        /// <summary>
        /// Managed stream
        /// </summary>
        private Stream managedStream;
        
        /// <summary>
        /// Current end of the managed stream.
        /// </summary>
        private long endOfStreamPosition = -1;


        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="stream">managed stream which we want to wrap inside an instance of IStreamWrapper.</param>
        public SpStreamWrapper(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentException("stream");
            }
            this.managedStream = stream;

            // For a non-seekable stream the limit stays -1, which Read treats as no limit; Stat
            // still calls Length, which such streams usually do not support.
            if (stream.CanSeek)
            {
                endOfStreamPosition = stream.Length;
            }
        }

        /// <summary>
        /// Dispose the instance of IStreamWrapper.
        /// </summary>
        public void Dispose()
        {
            // Disposes the wrapped stream, but the wrapper does not track disposal itself, so
            // later calls go straight to the disposed stream.
            if (this.managedStream != null)
            {
                this.managedStream.Dispose();                
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Reads a specified number of bytes from the current stream into a byte buffer and 
        /// returns the number of bytes read.
        /// </summary>
        /// <param name="pv">In the implementation of this method, you must copy up to cb bytes 
        /// from the stream into this array. You may copy fewer bytes. This sets *pcbRead to the 
        /// number of bytes written.</param>
        /// <param name="cb">Specifies the writable (pv) buffer size.(bytes)</param>
        /// <param name="pcbRead">Indicates the actual number of bytes read from the stream object.</param>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // Shrinks cb so a read never passes the length captured at construction. Example: with
            // a limit of 100 and Position 90, a request for 32 bytes becomes 10; at Position 120
            // it becomes 0.
            if (endOfStreamPosition >= 0 && managedStream.Position + cb > endOfStreamPosition)
            {
                cb = managedStream.Position > endOfStreamPosition ? 0 : (int)(endOfStreamPosition - managedStream.Position);
            }
            int bytesRead = 0;
            try
            {
                // Reads into pv starting at index 0, so the buffer must hold at least cb bytes. A
                // short read is reported as is, and an EndOfStreamException is turned into a count
                // of 0 rather than an error.
                bytesRead = this.managedStream.Read(pv, 0, cb);
            }
            catch (EndOfStreamException)
            {
                bytesRead = 0;
            }
            // The count pointer may be null, in which case nothing is written; otherwise a 32-bit
            // count is stored through it.
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, bytesRead);
            }
        }

        /// <summary>
        /// Writes a specified number of bytes into the stream object starting at the current seek pointer.
        /// </summary>
        /// <param name="pv">A pointer to the buffer in which the data is to be written.</param>
        /// <param name="cb">Specifies the number of bytes to write into the stream.</param>
        /// <param name="pcbWritten">A pointer to a ULONG variable that receives the actual number 
        /// of bytes written to the stream object. If pcbWritten is NULL, the number of bytes written is not returned.</param>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            // Reports cb as the written count, since Stream.Write either writes every byte or
            // throws.
            this.managedStream.Write(pv, 0, cb);
            if (endOfStreamPosition >= 0 && managedStream.Position > endOfStreamPosition)
            {
                endOfStreamPosition = managedStream.Position;
            }
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        /// <summary>
        /// Changes the seek pointer to a new location relative to the beginning of the stream,
        /// current seek pointer or the end of the stream.
        /// </summary>
        /// <param name="offset">Indicates the displacement to be added to the location 
        /// indicated by the seekOrigin parameter.</param>
        /// <param name="seekOrigin">Specifies the origin for the displacement specified in offset.</param>
        /// <param name="plibNewPosition">Pointer to the location where this method writes 
        /// the value of the new seek pointer from the beginning of the stream.</param>
        public void Seek(long offset, int seekOrigin, IntPtr plibNewPosition)
        {
            // The COM origin is cast straight to SeekOrigin because Begin, Current and End share
            // the values 0, 1 and 2 with the IStream seek origins. The reported position is read
            // from Position after the seek.
            managedStream.Seek(offset, (SeekOrigin)seekOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, this.managedStream.Position);
            }
        }

        /// <summary>
        /// Changes the size of the stream.
        /// </summary>
        /// <param name="libNewSize">Specifies the new size of the stream in byte.</param>
        public void SetSize(long libNewSize)
        {
            // Unsupported members throw NotSupportedException, which COM interop returns to a
            // native caller as a failing HRESULT.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies a specified number of bytes from the current seek pointer 
        /// in the stream to the current seek pointer in another stream.
        /// </summary>
        /// <param name="pstm">A reference to the destination stream.</param>
        /// <param name="cb">The number of bytes to copy from the source stream.</param>
        /// <param name="pcbRead">The actual number of bytes read from the source.</param>
        /// <param name="pcbWritten">The actual number of bytes
        /// written to the destination.</param>
        public void CopyTo(ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ensures that any changes made to a stream object that is open in 
        /// transacted mode are reflected in the parent storage.
        /// </summary>
        /// <param name="grfCommitFlags">Controls how the changes for the stream 
        /// object are committed.</param>
        public void Commit(int grfCommitFlags)
        {
            // The commit flags are ignored; committing only flushes the stream.
            this.managedStream.Flush();
        }

        /// <summary>
        /// Discards all changes that have been made to a transacted stream at 
        /// the time of the last IStream.Commit call.
        /// </summary>
        public void Revert()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Restricts access to a specified range of bytes in the stream.
        /// </summary>
        /// <param name="libOffset">The offset into the stream at which the locked region should start.</param>
        /// <param name="cb">The number of bytes to be locked.</param>
        /// <param name="lockType">The type of restricted access requested for the specified range of bytes.</param>
        /// <remarks>Some file systems, such as the NTFS file system, support locking 
        /// (byte-range locking) of a stream. Most implementations of 
        /// IStream simply return STG_E_INVALIDFUNCTION.</remarks> 
        public void LockRegion(long libOffset, long cb, int lockType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes the access restriction on a range of bytes previously restricted 
        /// with the IStream.LockRegion method.
        /// </summary>
        /// <param name="libOffset">The byte offset for the beginning of the range.</param>
        /// <param name="cb">The length, in bytes, of the range to be restricted.</param>
        /// <param name="lockType">The access restrictions previously placed on the byte range.</param>
        /// <remarks>In cases where the lpType parameter is LOCK_ONLYONCE on the 
        /// original LockRegion call, you must match the cb parameter to the range 
        /// value passed in that call.</remarks>
        public void UnlockRegion(long libOffset, long cb, int lockType)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Retrieves the STATSTG structure for this stream.
        /// </summary>
        /// <param name="pstatstg">When this method returns, contains a STATSTG 
        /// structure that describes this stream object.</param>
        /// <param name="grfStatFlag">STATFLAG enumerator. Members of this enumeration specify 
        /// that this method not return certain members in the STATSTG structure, 
        /// which saves a memory allocation operation.</param>
        /// <remarks>Only the size of the stream is filled in.</remarks> 
        public void Stat(out ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            // Only cbSize is filled, and the other STATSTG fields keep their defaults. The size is
            // the stream's current Length, not the read limit captured at construction.
            pstatstg = new ComTypes.STATSTG();
            pstatstg.cbSize = this.managedStream.Length;
        }

        /// <summary>
        /// Creates a new stream object that references the same bytes 
        /// as the original stream but provides a separate seek pointer to those bytes.
        /// </summary>
        /// <param name="ppstm">When this method returns, contains the new stream object.</param>
        public void Clone(out ComTypes.IStream ppstm)
        {
            throw new NotSupportedException();
        }
    }
}
