/*
 * Names the streams that make up a stored model. ModelDataStreamIdentifier maps a
 * ModelDataStreamType to a data name, a stream name and the sub-storage holding the stream.
 * ModelElementStreamIdentifier covers numbered element streams: it appends the number to the data
 * name and uses it alone as the stream name. Identifiers sort by stream type and then, for element
 * streams, by number.
 */
using System;

namespace DataStorageUtility.ModelStorage
{
  public class ModelDataStreamIdentifier : IComparable<ModelDataStreamIdentifier>
  {
    public ModelDataStreamIdentifier(ModelDataStreamType streamType)
    {
      mModelDataStreamType = streamType;
    }

    public ModelDataStreamType StreamType
    {
      get { return mModelDataStreamType; }
    }

    public virtual string DataName
    {
      get
      {
        // mdstElementStream and any unlisted value fall to the default "elementstream", which the
        // subclass extends with a number.
        switch (mModelDataStreamType)
        {
          case ModelDataStreamType.mdstGlobalData:
            return "global";
          case ModelDataStreamType.mdstHistoryTable:
            return "history";
          case ModelDataStreamType.mdstElementTable:
            return "elemtable";
          case ModelDataStreamType.mdstWorksetTable:
            return "partitiontable";
          case ModelDataStreamType.mdstIncrementTable:
            return "incrementtable";
          case ModelDataStreamType.mdstFormats:
            return "formats";
          case ModelDataStreamType.mdstContents:
            return "contents";
          case ModelDataStreamType.mdstPreview:
            return "preview";
          case ModelDataStreamType.mdstBasicFileInfo:
            return "basicfileinfo";
          case ModelDataStreamType.mdstContentDocuments:
            return "contentdocuments";
          case ModelDataStreamType.mdstTransmissionData:
            return "transmissiondata";
          default:
            return "elementstream";
        }
      }
    }

    public virtual string StreamName
    {
      get
      {
        // mdstGlobalData and mdstFormats share the stream name "Latest" and differ only by
        // SubStorage ("Global" versus "Formats"). mdstElementStream throws here, so only the
        // subclass yields its stream name.
        switch (mModelDataStreamType)
        {
          case ModelDataStreamType.mdstGlobalData:
            return "Latest";
          case ModelDataStreamType.mdstHistoryTable:
            return "History";
          case ModelDataStreamType.mdstElementTable:
            return "ElemTable";
          case ModelDataStreamType.mdstWorksetTable:
            return "PartitionTable";
          case ModelDataStreamType.mdstIncrementTable:
            return "DocumentIncrementTable";
          case ModelDataStreamType.mdstFormats:
            return "Latest";
          case ModelDataStreamType.mdstContents:
            return "Contents";
          case ModelDataStreamType.mdstPreview:
            return "RevitPreview4.0";
          case ModelDataStreamType.mdstBasicFileInfo:
            return "BasicFileInfo";
          case ModelDataStreamType.mdstContentDocuments:
            return "ContentDocuments";
          case ModelDataStreamType.mdstTransmissionData:
            return "TransmissionData";
          default:
            throw new ArgumentException("Invalid stream type.");
        }
      }
    }

    public virtual string SubStorage
    {
      get
      {
        switch (mModelDataStreamType)
        {
          case ModelDataStreamType.mdstGlobalData:
          case ModelDataStreamType.mdstHistoryTable:
          case ModelDataStreamType.mdstElementTable:
          case ModelDataStreamType.mdstWorksetTable:
          case ModelDataStreamType.mdstIncrementTable:
          case ModelDataStreamType.mdstContentDocuments:
            return "Global";
          case ModelDataStreamType.mdstFormats:
            return "Formats";
          // These four types return null rather than a sub-storage name.
          case ModelDataStreamType.mdstContents:
          case ModelDataStreamType.mdstPreview:
          case ModelDataStreamType.mdstBasicFileInfo:
          case ModelDataStreamType.mdstTransmissionData:
            return null;
          case ModelDataStreamType.mdstElementStream:
            return "Partitions";
          default:
            throw new ArgumentException("Invalid stream type.");
        }
      }
    }

    public bool IsElementStream
    {
      get { return mModelDataStreamType == ModelDataStreamType.mdstElementStream; }
    }

    /// <summary>
    /// A null argument sorts before this instance. Otherwise the order is the enum order, so two
    /// identifiers of the same type compare equal at this level.
    /// </summary>
    public virtual int CompareTo(ModelDataStreamIdentifier otherStreamId)
    {
      if (object.ReferenceEquals(otherStreamId, null))
        return 1;

      return mModelDataStreamType.CompareTo(otherStreamId.StreamType);
    }

    private ModelDataStreamType mModelDataStreamType;
  }

  internal class ModelElementStreamIdentifier : ModelDataStreamIdentifier
  {
    /// <summary>
    /// For example, number 7 gives DataName "elementstream#7", StreamName "7" and SubStorage
    /// "Partitions".
    /// </summary>
    public ModelElementStreamIdentifier(uint esNo)
      : base(ModelDataStreamType.mdstElementStream)
    {
      mElementStreamNumber = esNo;
    }

    public override string DataName
    {
      get { return base.DataName + "#" + mElementStreamNumber; }
    }

    public override string StreamName
    {
      get { return string.Format("{0}", mElementStreamNumber); }
    }

    public uint ElementStreamNumber
    {
      get { return mElementStreamNumber; }
    }

    public override int CompareTo(ModelDataStreamIdentifier otherStreamId)
    {
      int retVal = base.CompareTo(otherStreamId);
      // Ties on type are broken by element stream number. For example, 3 compared with 7 gives a
      // negative result.
      if (0 == retVal)
      {
        if (otherStreamId is ModelElementStreamIdentifier)
        {
          retVal = mElementStreamNumber.CompareTo((otherStreamId as ModelElementStreamIdentifier).mElementStreamNumber);
        }
        else
        {
          // Another identifier of the same type that is not a ModelElementStreamIdentifier makes
          // this one sort first.
          retVal = -1;
        }
      }

      return retVal;
    }

    private uint mElementStreamNumber = 0;
  }
}
