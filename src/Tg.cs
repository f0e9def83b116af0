/*
 * Numeric DICOM tag constants, each packing the group number in the upper 16 bits and the element
 * number in the lower 16 bits.
 */
namespace DicomTagTool
{
    internal static class Tg
    {
        /// <summary>
        /// E.g. 0x00020010 is group 0002, element 0010; group 0002 tags belong to the file meta
        /// information.
        /// </summary>
        public const uint FileMetaGroupLength = 0x00020000;
        public const uint MediaStorageSOPClassUID = 0x00020002;
        public const uint MediaStorageSOPInstanceUID = 0x00020003;
        public const uint TransferSyntaxUID = 0x00020010;
        public const uint SpecificCharacterSet = 0x00080005;
        public const uint SOPClassUID = 0x00080016;
        public const uint SOPInstanceUID = 0x00080018;
        public const uint ReferencedSOPInstanceUID = 0x00081155;
        public const uint PatientName = 0x00100010;
        public const uint PatientID = 0x00100020;
        public const uint PatientBirthDate = 0x00100030;
        public const uint StudyInstanceUID = 0x0020000D;
        public const uint SeriesInstanceUID = 0x0020000E;
        public const uint FrameOfReferenceUID = 0x00200052;
        public const uint SynchronizationFrameOfReferenceUID = 0x00200200;
        public const uint PixelData = 0x7FE00010;
        /// <summary>
        /// The FFFE group values are the item and delimitation markers that frame sequence items
        /// and encapsulated data rather than ordinary data elements.
        /// </summary>
        public const uint Item = 0xFFFEE000;
        public const uint ItemDelimitation = 0xFFFEE00D;
        public const uint SequenceDelimitation = 0xFFFEE0DD;
    }
}
