using System;
using System.Collections.Generic;
using System.Linq;
using DataStorageUtility.OleFile;
using System.IO;

namespace DataStorageUtility.ModelStorage
{
   public class RvtFile
   {     
      /// <summary>
      /// Builds the compound file at strRvtFilePath from the data-stream files; returns false
      /// without touching disk when either map is empty or the path is empty, and rethrows any
      /// failure after the partial file is deleted.
      /// </summary>
      public static bool GenerateRvtFileFromModelFolder(IDictionary<string, string> nonElemDataFiles, IDictionary<int, string> elemDataFiles, DataStorage.Data.DataFormatVersion dataFormatVersion, string strRvtFilePath)
      {
         if (nonElemDataFiles.Count == 0 || elemDataFiles.Count == 0 || string.IsNullOrEmpty(strRvtFilePath))
         {
            return false;
         }

         OleRootStorage oleRootStorage = new OleRootStorage();
         if (!oleRootStorage.Create(strRvtFilePath))
         {
            return false;
         }

         try
         {
            // Hash table storing pairs of storage name (as specified in the ModelDataStreamIdentifier) and OleStorage object
            IDictionary<string, OleStorage> subStorageMap = new Dictionary<string, OleStorage>();

            // DataFormat_03 files end their non-element streams at mdstBasicFileInfo (8); every
            // other format continues through mdstTransmissionData (10), so two more streams are
            // required.
            ModelDataStreamType lastStreamTypeToImportInFileFormat = dataFormatVersion == DataStorage.Data.DataFormatVersion.DataFormat_03 ? ModelDataStreamType.mdstBasicFileInfo : ModelDataStreamType.mdstTransmissionData;
            // Import all data streams with ID up to and including lastStreamTypeToImportInFileFormat from given .rvt model folder
            for (ModelDataStreamType streamType = ModelDataStreamType.mdstGlobalData; streamType <= lastStreamTypeToImportInFileFormat; ++streamType)
            {
               // Create a ModelDataStreamIdentifier object for the stream type
               ModelDataStreamIdentifier modelDataStreamIdentifier = new ModelDataStreamIdentifier(streamType);
               // Create OLE storage for the stream if needed. If a storage is not needed just use the root storage
               string strStorageName = modelDataStreamIdentifier.SubStorage;
               OleStorage streamStorage;
               if (string.IsNullOrEmpty(strStorageName))
               {
                  streamStorage = oleRootStorage;
               }
               else
               {
                  // Several stream types can share one sub-storage name, so each sub-storage is
                  // created once and reused.
                  if (subStorageMap.ContainsKey(strStorageName))
                  {
                     streamStorage = subStorageMap[strStorageName];
                  }
                  else
                  {
                     streamStorage = oleRootStorage.CreateSubStorage(strStorageName);
                     subStorageMap.Add(strStorageName, streamStorage);
                  }
               }

               // Add the actual stream content
               string strDataName = modelDataStreamIdentifier.DataName;
               // Every non-element stream in range is required; a missing entry or file aborts the
               // whole build.
               if (!nonElemDataFiles.ContainsKey(strDataName) || !File.Exists(nonElemDataFiles[strDataName]))
               {
                  throw new System.IO.FileNotFoundException("Not found data file.", strDataName);
               }

               // Import stream
               streamStorage.ImportStream(modelDataStreamIdentifier.StreamName, nonElemDataFiles[strDataName]);
            }

            // Import the element data streams
            // First create the elements storage
            ModelDataStreamIdentifier elemStreamIdentifier = new ModelDataStreamIdentifier(ModelDataStreamType.mdstElementStream);
            // Element streams are named by their element id as text, for example id 42 becomes
            // stream "42".
            OleStorage elemStorage = oleRootStorage.CreateSubStorage(elemStreamIdentifier.SubStorage);
            // Add element streams content
            foreach (int elemId in elemDataFiles.Keys)
            {
               elemStorage.ImportStream(elemId.ToString(), elemDataFiles[elemId]);
            }

            // Committing on close is the only point where the imported streams are kept; an
            // exception before it leaves nothing to keep.
            oleRootStorage.Close(true);
         }
         catch (System.Exception)
         {
            // Closed without committing before the delete so the file handle is released.
            oleRootStorage.Close(false);
            // Deleting the .rvt model file if something wrong
            try
            {
               File.Delete(oleRootStorage.StoragePath);
            }
            catch (System.Exception)
            {

            }
            // The original exception is rethrown after cleanup, including any failure of the
            // delete itself being swallowed.
            throw;
         }

         return true;
      }
   
   }
}
