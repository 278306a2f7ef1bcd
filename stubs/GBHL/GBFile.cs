// Stand-in for the outside GBHL library, which no package registry serves. It holds only the
// members that the assembler calls: a fixed buffer written one byte at a time.
namespace GBHL
{
    public class GBFile
    {
        public byte[] Buffer;
        public int BufferLocation;

        public GBFile(byte[] buffer)
        {
            Buffer = buffer;
        }

        // Writes at BufferLocation and advances it. The buffer does not grow, so a write past its
        // end throws IndexOutOfRangeException.
        public void WriteByte(byte value)
        {
            Buffer[BufferLocation] = value;
            BufferLocation++;
        }
    }
}
