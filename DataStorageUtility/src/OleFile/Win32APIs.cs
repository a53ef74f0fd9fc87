/*
 * Declares the native pieces for COM compound files: the ole32 functions that create or open a
 * storage file, the STGM flags passed as grfMode, and the IStorage interface through which the
 * opened object is used. A caller passes the IStorage interface ID as riid, checks the returned
 * HRESULT against S_OK, and casts ppObjectOpen to IStorage.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DataStorageUtility.OleFile
{
   /// <summary>
   /// COM structured storage entry points of ole32, which exists on Windows only.
   /// </summary>
   public static class Win32APIs
   {
      public const uint S_OK = 0;

      /// <summary>
      /// With DllImport's default signature handling the HRESULT comes back as the return value and
      /// nothing is thrown, so ppObjectOpen is only usable when the result equals S_OK.
      /// </summary>
      [DllImport("ole32.dll")]
      public static extern uint StgCreateStorageEx(
         [MarshalAs(UnmanagedType.LPWStr)] string pwcsName, int grfMode, int stgfmt, int grfAttrs,
         IntPtr pStgOptions, IntPtr reserved2, ref Guid riid,
         [MarshalAs(UnmanagedType.IUnknown)] out object ppObjectOpen);

      [DllImport("ole32.dll")]
      public static extern uint StgOpenStorageEx(
         [MarshalAs(UnmanagedType.LPWStr)] string pwcsName, int grfMode, int stgfmt, int grfAttrs,
         IntPtr pStgOptions, IntPtr reserved2, ref Guid riid,
         [MarshalAs(UnmanagedType.IUnknown)] out object ppObjectOpen);
   }

   /// <summary>
   /// STGM access, sharing and creation flags.
   /// </summary>
   [Flags]
   public enum StorageMode : int
   {
      /// <summary>
      /// Flags combine with OR: Write | ShareExclusive | Create gives 0x1011, which creates or
      /// replaces the file and opens it for exclusive writing.
      /// </summary>
      Write = 0x00000001,
      ShareExclusive = 0x00000010,
      Create = 0x00001000
   }

   /// <summary>
   /// The COM IStorage interface, in vtable order up to Commit.
   /// </summary>
   [ComImport]
   [Guid("0000000B-0000-0000-C000-000000000046")]
   [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
   public interface IStorage
   {
      void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out IStream ppstm);

      void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode, uint reserved2, out IStream ppstm);

      void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out IStorage ppstg);

      void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstg);

      void CopyTo(uint ciidExclude, [MarshalAs(UnmanagedType.LPArray)] Guid[] rgiidExclude, IntPtr snbExclude, IStorage pstgDest);

      void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);

      /// <summary>
      /// COM calls by vtable slot, so these methods must keep this order; a method inserted out of
      /// order would invoke a different native function.
      /// </summary>
      void Commit(uint grfCommitFlags);
   }
}
