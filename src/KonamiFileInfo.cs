/*
 * Holds one archive entry's relative path and name, its compressed and uncompressed byte counts,
 * and its offset.
 */
namespace YugiohUnpacker
{
    public class KonamiFileInfo
    {
        public string RelativeFilePathAndName;
        public uint CompressedSize;
        public uint UncompressedSize;
        public uint Offset;

        /// <summary>
        /// Copies the four values unchanged into the public fields.
        /// </summary>
        public KonamiFileInfo(string relativeFilePathAndName, uint compressedSize, uint uncompressedSize, uint offset)
        {
            RelativeFilePathAndName = relativeFilePathAndName;
            CompressedSize = compressedSize;
            UncompressedSize = uncompressedSize;
            Offset = offset;
        }
    }
}
