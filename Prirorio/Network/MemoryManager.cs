using System.Collections.Concurrent;

namespace Prirorio.Network
{
    /// <summary>
    /// Pool of 4096-byte blocks for received frames; it grows when empty, and released blocks
    /// come back to it.
    /// </summary>
    public class MemoryManager
    {
        private readonly ConcurrentBag<MemBlock> _freeBlocks = new ConcurrentBag<MemBlock>();

        public int BlockSize { get; } = 4096;

        public MemoryManager(int initialBlockCount)
        {
            for (var i = 0; i < initialBlockCount; i++)
                _freeBlocks.Add(new MemBlock(this, BlockSize));
        }

        public MemBlock Pop()
        {
            return _freeBlocks.TryTake(out var block) ? block : new MemBlock(this, BlockSize);
        }

        internal void Push(MemBlock block)
        {
            block.Size = 0;
            _freeBlocks.Add(block);
        }
    }
}
