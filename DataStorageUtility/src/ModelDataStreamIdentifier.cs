/*
 * Identifies a model data stream by its ModelDataStreamType, orders identifiers by the enum's
 * numeric value and maps each type to a fixed lowercase stream name; ModelElementStreamIdentifier
 * extends it with a per-stream number.
 */
namespace DataStorageUtility
{
    using System;

    internal class ModelDataStreamIdentifier : IComparable<ModelDataStreamIdentifier>
    {
        private ModelDataStreamType mModelDataStreamType;

        public ModelDataStreamIdentifier(ModelDataStreamType streamType)
        {
            this.mModelDataStreamType = streamType;
        }

        public virtual int CompareTo(ModelDataStreamIdentifier otherStreamId)
        {
            // A null identifier sorts before every instance, since x.CompareTo(null) returns 1.
            if (ReferenceEquals(otherStreamId, null))
            {
                return 1;
            }
            // Enum CompareTo compares underlying values, so mdstGlobalData (0) sorts first and
            // mdstElementStream (9) sorts last.
            return this.mModelDataStreamType.CompareTo(otherStreamId.StreamType);
        }

        public bool IsElementStream
        {
            get
            {
                return (this.mModelDataStreamType == ModelDataStreamType.mdstElementStream);
            }
        }

        public virtual string StreamName
        {
            get
            {
                switch (this.mModelDataStreamType)
                {
                    case ModelDataStreamType.mdstWorksetTable:
                        return "partitiontable";

                    case ModelDataStreamType.mdstElementTable:
                        return "elemtable";

                    case ModelDataStreamType.mdstHistoryTable:
                        return "history";

                    // mdstGlobalData shares value 0 with this member, so global data also maps to
                    // "global".
                    case ModelDataStreamType.mdstFirstNonElementStream:
                        return "global";

                    case ModelDataStreamType.mdstIncrementTable:
                        return "incrementtable";

                    case ModelDataStreamType.mdstFormats:
                        return "formats";

                    case ModelDataStreamType.mdstContents:
                        return "contents";

                    case ModelDataStreamType.mdstPreview:
                        return "preview";

                    // mdstLastNonElementStream shares value 8, so it also yields "basicfileinfo".
                    case ModelDataStreamType.mdstBasicFileInfo:
                        return "basicfileinfo";
                }
                // Among the declared members, only mdstElementStream reaches this line, since it
                // has no case.
                return "elementstream";
            }
        }

        public ModelDataStreamType StreamType
        {
            get
            {
                return this.mModelDataStreamType;
            }
        }
    }
}
