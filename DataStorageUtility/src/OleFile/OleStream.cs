using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.ConstrainedExecution;
using DataStorageUtility.Exceptions;

namespace DataStorageUtility.OleFile
{
   public class OleStream : IDisposable
   {
      /// <summary>
      /// Copies use 4096-byte blocks (1 &lt;&lt; 12).
      /// </summary>
      static readonly int BlockSize = 1 << 12;

      protected string mStreamName = String.Empty;

      private IStream mCOMStream;

      public string StreamName
      {
         get
         {
            return mStreamName;
         }
      }

      public OleStream(IStream comStream, string streamName)
      {
         mCOMStream = comStream;
         mStreamName = streamName;
      }

      /// <summary>
      /// Appends the file's bytes at the stream's current position; returns false only when the COM
      /// stream is already released, while file errors propagate.
      /// </summary>
      public bool Import(string filePath)
      {
         if (mCOMStream == null)
         {
            return false;
         }

         using (FileStream fileStm = new FileStream(filePath, FileMode.Open, FileAccess.Read))
         {
            long fileSize = fileStm.Length;
            byte[] bytes = new byte[BlockSize];
            // copy data
            while (fileSize > 0)
            {
               int n = fileStm.Read(bytes, 0, BlockSize);
               if (n == 0)
               {
                  break;
               }

               mCOMStream.Write(bytes, n, IntPtr.Zero);
               fileSize -= n;
            }
         }

         return true;
      }

      /// <summary>
      /// Returns false on any error instead of throwing; the read count is written by COM straight
      /// into n through its address.
      /// </summary>
      public unsafe bool Export(string filePath)
      {
         if (mCOMStream == null)
         {
            return false;
         }

         FileStream fs = null;
         try
         {
            fs = new FileStream(filePath, FileMode.Create);
            // copy data
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            mCOMStream.Stat(out stat, 0);
            int n = 0;
            IntPtr bytesReadPtr = new IntPtr(&n);
            // The copy starts at the beginning of the stream (STREAM_SEEK_SET), whatever the
            // current seek position, and the stream's full size from Stat bounds it.
            mCOMStream.Seek(0, 0, IntPtr.Zero);
            long leftSize = stat.cbSize;
            byte[] bytes = new byte[BlockSize];
            // copy data
            while (leftSize > 0)
            {
               mCOMStream.Read(bytes, BlockSize, bytesReadPtr);
               if (n == 0)
               {
                  break;
               }

               fs.Write(bytes, 0, n);
               leftSize -= n;
            }
         }
         catch (Exception ex)
         {
            return false;
         }
         finally
         {
            if (fs != null)
            {
               fs.Close();
            }
         }

         return true;
      }

      public void Commit()
      {
         if (mCOMStream != null)
         {
            try
            {
               // Commit succeeds only if no other commit happened since this stream was opened.
               mCOMStream.Commit((int)STGC.STGC_ONLYIFCURRENT);
            }
            catch (COMException ex)
            {
               throw new OleCOMException(mStreamName, ex);
            }
            catch (Exception ex)
            {
               throw;
            }
         }
      }

      public void Dispose()
      {
         // Dispose of all managed resources
         Dispose(true);

         // SuppressFinalize, some C# magic, calling the GC to not call any destructors for this instance as it is already been fully disposed
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Overridable method to do the work for the overload of Dispose(bool disposing),
      /// makes class easier to derive from.
      /// </summary>
      public virtual void Dispose(bool disposing)
      {
         // Release open connections
         if (mCOMStream != null)
         {
            // Releases the COM reference even when called from a finalizer path, then clears it so
            // a second Dispose does nothing.
            Marshal.ReleaseComObject(mCOMStream);
            mCOMStream = null;
         }

         // Close open thinks such as files, http connections, remove event handlers maybe.
         if (disposing)
         {
            mStreamName = String.Empty;
         }
      }
   }
}
