using Garretor.Comms.Contracts;
using System;

namespace Garretor.Comms.Serializations
{
    /// <summary>
    /// 值与字数组之间的转换: short 占 1 字, int 与 float 占 2 字(低字在前), DynamicData 占其块数.
    /// TEle must be an enum over short: its arrays are read as short[].
    /// </summary>
    public class SerializationFactory<TEle> where TEle : Enum
    {
        /// <summary>
        /// The deserializer for a type and the number of words it reads; DynamicData gives 0,
        /// its layout decides.
        /// </summary>
        public (SerializationFactory<TEle>, int) GetDeserializer(Type type) => (this, WordCount(type));

        public bool TryDeserialize(TEle[] data, Type type, out object value)
        {
            // This cast works only when the underlying type of TEle is short; otherwise it throws
            // InvalidCastException.
            var words = (short[])(object)data;
            value = null;
            // Too few words fails. DynamicData needs 0, so any length is accepted for it.
            if (words == null || words.Length < WordCount(type))
            {
                return false;
            }
            if (type == typeof(short))
            {
                value = words[0];
            }
            else if (type == typeof(int))
            {
                value = ToInt32(words);
            }
            else if (type == typeof(float))
            {
                // For example, 1.0f has the bits 0x3F800000 and is stored as the words [0,
                // 0x3F80].
                value = BitConverter.Int32BitsToSingle(ToInt32(words));
            }
            else if (type == typeof(DynamicData))
            {
                // Sized from the words received, so the block count equals the array length.
                var dynamicData = new DynamicData(words.Length);
                dynamicData.Deserialize(new ShortMemoryStream(words));
                value = dynamicData;
            }
            else
            {
                return false;
            }
            return true;
        }

        public TEle[] Serialize(object value, Type type)
        {
            short[] words;
            if (type == typeof(short))
            {
                // Unboxing needs the exact type; a boxed int given with type short throws
                // InvalidCastException.
                words = [(short)value];
            }
            else if (type == typeof(int))
            {
                words = FromInt32((int)value);
            }
            else if (type == typeof(float))
            {
                words = FromInt32(BitConverter.SingleToInt32Bits((float)value));
            }
            else if (type == typeof(DynamicData))
            {
                var dynamicData = (DynamicData)value;
                words = new short[dynamicData.BlockCount];
                dynamicData.Serialize(new ShortMemoryStream(words));
            }
            else
            {
                throw new NotSupportedException($"不支持的数据类型:{type}");
            }
            return (TEle[])(object)words;
        }

        /// <summary>
        /// Unsupported types give 0.
        /// </summary>
        private static int WordCount(Type type) => type == typeof(short) ? 1 : type == typeof(int) || type == typeof(float) ? 2 : 0;

        /// <summary>
        /// For example, [0x5678, 0x1234] gives 0x12345678. The low word is read as unsigned, so
        /// [-1, 0] gives 65535, not -1.
        /// </summary>
        private static int ToInt32(short[] words) => (ushort)words[0] | (words[1] << 16);

        /// <summary>
        /// For example, 0x12345678 gives [0x5678, 0x1234], and -1 gives [-1, -1].
        /// </summary>
        private static short[] FromInt32(int value) => [(short)value, (short)(value >> 16)];
    }
}
