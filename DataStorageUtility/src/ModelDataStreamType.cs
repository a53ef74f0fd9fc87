/*
 * Numbers the model streams: non-element streams take 0 to 8, aliases mark the ends of that range,
 * and the element stream, 9, sorts last.
 */
namespace DataStorageUtility
{
    internal enum ModelDataStreamType
    {
        mdstBasicFileInfo = 8,

        mdstContents = 6,

        mdstElementStream = 9,

        mdstElementTable = 2,

        mdstFirstNonElementStream = 0,

        mdstFormats = 5,

        mdstGlobalData = 0,

        mdstHistoryTable = 1,

        mdstIncrementTable = 4,

        mdstLastNonElementStream = 8,

        mdstPreview = 7,

        mdstWorksetTable = 3,
    }
}
