namespace Garretor.Comms.Serializations
{
    /// <summary>
    /// 字(short)缓冲区上的顺序读写
    /// </summary>
    public class ShortMemoryStream
    {
        private readonly short[] _buffer;

        public int Position { get; private set; }

        public ShortMemoryStream(short[] buffer)
        {
            _buffer = buffer;
        }

        public bool TryRead(out short value)
        {
            if (Position >= _buffer.Length)
            {
                value = 0;
                return false;
            }
            value = _buffer[Position++];
            return true;
        }

        public void Write(short value)
        {
            _buffer[Position++] = value;
        }
    }
}
