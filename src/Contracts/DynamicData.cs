/*
 * Buffers a fixed number of short blocks. The block count given at construction serves as the
 * layout of a return read. Deserialize fills the blocks in place from a ShortMemoryStream, and
 * Serialize writes them out in order.
 */
using Garretor.Comms.Serializations;

namespace Garretor.Comms.Contracts
{
    /// <summary>
    /// 动态数据:按块(字)排列,块数由构造时的布局决定,读取时就地填充
    /// </summary>
    public class DynamicData
    {
        private readonly short[] _blocks;

        public DynamicData(int blockCount)
        {
            // A negative count makes the array allocation throw.
            _blocks = new short[blockCount];
        }

        public int BlockCount => _blocks.Length;

        public short this[int index]
        {
            get => _blocks[index];
            set => _blocks[index] = value;
        }

        /// <summary>
        /// Fills every block from the stream; false when the stream holds fewer words.
        /// </summary>
        public bool Deserialize(ShortMemoryStream stream)
        {
            for (int i = 0; i < _blocks.Length; i++)
            {
                // A short stream leaves partial data. With 3 blocks and 2 words, blocks 0 and 1
                // are overwritten, block 2 keeps its old value, and the method returns false.
                if (!stream.TryRead(out _blocks[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public void Serialize(ShortMemoryStream stream)
        {
            foreach (var block in _blocks)
            {
                stream.Write(block);
            }
        }
    }
}
