/*
 * A fixed-size byte buffer tied to the MemoryManager that created it: Size counts the bytes in
 * use, FreeSize the rest, and Release hands the block to that owner's Push.
 */
namespace Prirorio.Network
{
    public class MemBlock
    {
        private readonly MemoryManager _owner;

        public byte[] Bytes { get; }

        public int Size { get; set; }

        public int FreeSize => Bytes.Length - Size;

        public MemBlock(MemoryManager owner, int blockSize)
        {
            _owner = owner;
            Bytes = new byte[blockSize];
        }

        public void Release()
        {
            _owner.Push(this);
        }
    }
}
