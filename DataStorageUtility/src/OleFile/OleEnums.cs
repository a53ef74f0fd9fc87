/*
 * Mirrors Windows COM structured-storage constants: HRESULT error codes returned by storage calls,
 * STGC commit flags such as the STGC_ONLYIFCURRENT that OleStream.Commit passes, and STGFMT
 * storage format selectors.
 */
namespace DataStorageUtility.OleFile
{
   /// <summary>
   /// Backed by uint because these HRESULTs have the high bit set: 0x80030005 is larger than
   /// int.MaxValue (0x7FFFFFFF), so an int-backed enum could not hold it.
   /// </summary>
   public enum ComErrorCodes : uint
   {
      STG_E_ACCESSDENIED = 0x80030005,
      STG_E_FILEALREADYEXISTS = 0x80030050,
      STG_E_INSUFFICIENTMEMORY = 0x80030008,
      STG_E_INVALIDFLAG = 0x800300FF,
      STG_E_INVALIDNAME = 0x800300FC,
      STG_E_INVALIDPOINTER = 0x80030009,
      STG_E_LOCKVIOLATION = 0x80030021,
      STG_E_SHAREVIOLATION = 0x80030020,
      STG_E_TOOMANYOPENFILES = 0x80030004,
      STG_E_INVALIDFUNCTION = 0x80030001,
      STG_E_INVALIDPARAMETER = 0x80030057,
      STG_E_REVERTED = 0x80030102
   }

   public enum STGC : int
   {
      STGC_DEFAULT = 0,
      STGC_OVERWRITE = 1,
      STGC_ONLYIFCURRENT = 2,
      STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
      STGC_CONSOLIDATE = 8
   }

   public enum STGFMT : int
   {
      STGFMT_STORAGE = 0,
      STGFMT_FILE = 3,
      STGFMT_ANY = 4,
      STGFMT_DOCFILE = 5
   }
}
