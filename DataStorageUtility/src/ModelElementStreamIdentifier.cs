/*
 * Identifies one numbered element stream, ordered first by the base type comparison and then by
 * its number, and named as the base name plus '#' and the number.
 */
namespace DataStorageUtility
{
    using System;

    internal class ModelElementStreamIdentifier : ModelDataStreamIdentifier
    {
        private uint mElementStreamNumber;

        public ModelElementStreamIdentifier(uint esNo) : base(ModelDataStreamType.mdstElementStream)
        {
            this.mElementStreamNumber = esNo;
        }

        public override int CompareTo(ModelDataStreamIdentifier otherStreamId)
        {
            int num = base.CompareTo(otherStreamId);
            if (num == 0)
            {
                if (otherStreamId is ModelElementStreamIdentifier)
                {
                    num = this.mElementStreamNumber.CompareTo((otherStreamId as ModelElementStreamIdentifier).mElementStreamNumber);
                }
                else
                {
                    // An identifier typed as an element stream but without a number sorts before
                    // any numbered one.
                    num = -1;
                }
            }
            return num;
        }

        public uint ElementStreamNumber
        {
            get
            {
                return this.mElementStreamNumber;
            }
        }

        public override string StreamName
        {
            get
            {
                // For number 12 this gives "elementstream#12", since the base switch falls to its
                // default for mdstElementStream.
                return (base.StreamName + "#" + this.mElementStreamNumber);
            }
        }
    }
}
