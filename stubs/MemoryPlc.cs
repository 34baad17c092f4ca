// Stand-in for the PLC: the device is not rebuilt. This is a plain in-memory PLC with bit and
// word memory behind the accessor interfaces, plus the device's side of the handshake for the
// address pairs it is told about (Respond). Used by the example and the tests.
using Garretor.Comms.Accessors;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garretor.Comms.Stubs
{
    /// <summary>
    /// A PLC word: an enum over short, as the communicator's TEle.
    /// </summary>
    public enum Word : short
    {
    }

    /// <summary>
    /// In-memory PLC. Force writes are plain writes here.
    /// </summary>
    public class MemoryPlc<TConfig> : IAccessor<int, Word, TConfig>, ISignalAccessor<int>, IDataAccessor<int, Word>
    {
        private readonly object _sync = new object();
        private readonly Dictionary<int, bool> _bits = new Dictionary<int, bool>();
        private readonly Dictionary<int, short> _words = new Dictionary<int, short>();
        private readonly Dictionary<int, Responder> _responders = new Dictionary<int, Responder>();

        private record Responder(int EventAck, int Input, int InputCount, int Return, Func<short[], short[]> Compute, bool ReleaseAck);

        public ISignalAccessor<int> SignalAccessor => this;
        public IDataAccessor<int, Word> DataAccessor => this;
        public bool OpendSucceed { get; set; } = true;

        /// <summary>
        /// The device's side of one handshake: on EventBit on it reads inputCount words at input,
        /// writes compute(those words) at output and raises EventAck; on EventBit off it drops
        /// EventAck, unless releaseAck is false.
        /// </summary>
        public void Respond(int eventBit, int eventAck, int input, int inputCount, int output, Func<short[], short[]> compute, bool releaseAck = true)
        {
            lock (_sync)
            {
                _responders[eventBit] = new Responder(eventAck, input, inputCount, output, compute, releaseAck);
            }
        }

        /// <summary>
        /// Reads words from memory, as the device sees them.
        /// </summary>
        public short[] Words(int address, int count)
        {
            lock (_sync)
            {
                var words = new short[count];
                for (int i = 0; i < count; i++)
                {
                    _words.TryGetValue(address + i, out words[i]);
                }
                return words;
            }
        }

        private void SetWords(int address, params short[] words)
        {
            lock (_sync)
            {
                for (int i = 0; i < words.Length; i++)
                {
                    _words[address + i] = words[i];
                }
            }
        }

        public bool Bit(int address)
        {
            lock (_sync)
            {
                return _bits.TryGetValue(address, out var value) && value;
            }
        }

        public ExecuteResult WriteBool(int address, bool value, bool immediate = false)
        {
            lock (_sync)
            {
                _bits[address] = value;
                if (_responders.TryGetValue(address, out var responder))
                {
                    if (value)
                    {
                        SetWords(responder.Return, responder.Compute(Words(responder.Input, responder.InputCount)));
                        _bits[responder.EventAck] = true;
                    }
                    else if (responder.ReleaseAck)
                    {
                        _bits[responder.EventAck] = false;
                    }
                }
                return new ExecuteResult(ExecuteCode.Success);
            }
        }

        public Task<ExecuteResult> WriteBoolAsync(int address, bool value, bool immediate = false) => Task.FromResult(WriteBool(address, value, immediate));

        public ExecuteResult WriteBoolForce(int address, bool value) => WriteBool(address, value);

        public Task<ExecuteResult> WriteBoolForceAsync(int address, bool value) => Task.FromResult(WriteBool(address, value));

        public ExecuteResult<bool> ReadBool(int address, bool immediate = false) => new ExecuteResult<bool>(ExecuteCode.Success, Bit(address));

        /// <summary>
        /// Words at and past this address lie outside the device's memory: reading them fails.
        /// </summary>
        public int WordLimit { get; set; } = int.MaxValue;

        public ExecuteResult<Word[]> ReadArray(int address, int count, bool immediate = false) => address + count > WordLimit
            ? new ExecuteResult<Word[]>(ExecuteCode.Error)
            : new ExecuteResult<Word[]>(ExecuteCode.Success, (Word[])(object)Words(address, count));

        public ExecuteResult WriteArray(int address, Word[] values, bool immediate = false)
        {
            SetWords(address, (short[])(object)values);
            return new ExecuteResult(ExecuteCode.Success);
        }

        public ExecuteResult Reset(int address, int count, Word value, bool immediate)
        {
            SetWords(address, Array.ConvertAll(new short[count], _ => (short)value));
            return new ExecuteResult(ExecuteCode.Success);
        }

        public void Dispose()
        {
        }
    }
}
