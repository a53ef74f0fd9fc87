namespace DataStorageUtility.ModelStorage
{
   public enum ModelDataStreamType : int
   {
      // The first stream type ID which is a non-element data stream
      mdstFirstNonElementStream = mdstGlobalData, 
      mdstGlobalData = 0,
      mdstHistoryTable,
      mdstElementTable,
      mdstWorksetTable,
      mdstIncrementTable,
      mdstFormats,
      mdstContents,
      mdstPreview,
      // The last stream type ID which is a non-element data stream in Revit family and project file in 2011 client version
      mdstLastNonElementStream2011 = mdstBasicFileInfo,
      /// <summary>
      /// Explicitly 8 so the 2011 end marker stays fixed; the next two follow as 9 and 10.
      /// </summary>
      mdstBasicFileInfo = 8,
      mdstContentDocuments,
      mdstTransmissionData,
      // The last stream type ID which is a non-element data stream in Revit family and project file in 2012 and later client versions
      mdstLastNonElementStream = mdstTransmissionData,
      /// <summary>
      /// Always one past the last non-element type, 11, and used only to locate the element
      /// sub-storage.
      /// </summary>
      mdstElementStream
   }
}
