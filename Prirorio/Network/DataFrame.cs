using System.IO;
using System.Linq;
using System.Threading;
using Prirorio.Model;

namespace Prirorio.Network
{
    /// <summary>
    /// A received payload held in pooled blocks. It starts with one reference; a holder that keeps
    /// it takes another with TryAddReference, and the blocks go back to the pool when the last
    /// reference is released.
    /// </summary>
    class DataFrame : IStreamContainer
    {
        private readonly MemBlock[] _blocks;
        private int _references = 1;
        private byte[] _bytes;

        public DataFrame(MemBlock[] blocks)
        {
            _blocks = blocks;
        }

        /// <summary>
        /// The blocks are joined once; every stream reads that copy.
        /// </summary>
        public Stream GetStream()
        {
            return new MemoryStream(LazyInitializer.EnsureInitialized(ref _bytes, Join), false);
        }

        private byte[] Join()
        {
            var bytes = new byte[_blocks.Sum(x => x.Size)];
            var offset = 0;
            foreach (var block in _blocks)
            {
                System.Buffer.BlockCopy(block.Bytes, 0, bytes, offset, block.Size);
                offset += block.Size;
            }
            return bytes;
        }

        public bool TryAddReference()
        {
            while (true)
            {
                var references = _references;
                if (references == 0)
                    return false;
                if (Interlocked.CompareExchange(ref _references, references + 1, references) == references)
                    return true;
            }
        }

        public void Release()
        {
            if (Interlocked.Decrement(ref _references) != 0)
                return;
            foreach (var block in _blocks)
                block.Release();
        }
    }
}
