/*
 * Runs the handshake in which an event bit is raised, an acknowledgement is awaited and the event
 * bit is then cleared. ProcessCommandAsync serves commands raised by the controller: once
 * ReportHandshakeWithEventBitResultAsync succeeds, it reads the command's input block through
 * Accessor.DataAccessor, decodes it and hands it to the command's handler. SendDataWithReturnAsync
 * sends DynamicData inputs through the same handshake, then reads each return block with GetEles
 * and decodes it in place. SendDataWithEventBitAsync only sends inputs and passes back the
 * handshake result. Each method writes false to the event bit when it returns normally, reports
 * progress through OnHandshakeStatusChanged, and writes trace logs only when
 * Config.ScanEventAcksLog is enabled and its address list is empty or contains the acknowledgement
 * address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Communicators.Commands;
using Garretor.Comms.Contracts;
using Garretor.Comms.Heartbeats;
using Garretor.Comms.Serializations;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garretor.Comms.Communicators;

public partial class DefaultCommunicator<TAddress, TEle, TConfig>:DefaultNoInteractionCommunicator<TAddress, TEle, TConfig>, ICommunicator<TAddress, TEle, TConfig>, ICommunicator<TAddress>, IHostedService, IDisposable, IInternalCommunicator<TAddress>
{
    #region 方法



    #region 命令


    /// <summary>
    /// Runs one command the controller raised: waits for eventAck, reads and decodes the command's
    /// input block, calls its handler and then clears eventBit. The returned code is Success once
    /// the acknowledgement arrives, unless reading the input then fails; a failed decode still
    /// returns Success.
    /// </summary>
    public async Task<ExecuteResult> ProcessCommandAsync(Address<TAddress> eventBit,Address<TAddress> eventAck,  Address<TAddress> index = null)
    {
        // Starts as Error, but both branches below replace the code before it is returned.
        var result = new ExecuteResult(ExecuteCode.Error);
        try
        {
            // This side sends nothing, so the input addresses and values are empty.
            var ack = await ReportHandshakeWithEventBitResultAsync(eventBit, eventAck, [], null, [], null);
            // An empty Addresses list means every acknowledgement is logged; otherwise only the
            // listed ones are.
            if (Config.ScanEventAcksLog.Enable&& (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
            {
                _logger.LogTrace($"拿到通知结果,Address:{eventAck},result:{ack.ToJson()}");
            }

            if (ack.Code == ExecuteCode.Success)
            {
                // Set before the handler runs, so a failed decode or a skipped handler still
                // reports Success; only a failed input read replaces this code.
                result.Code = ExecuteCode.Success;
                // The command is found by the value of the event bit address that raised it.
                var command = this.GetCommand(eventBit.Value);
                Func<Task> handleCommandAsync = async () =>
                {
                    var commandInputType = command.TInputType;
                    // Commands with no input skip the read entirely and receive null.
                    if (commandInputType == typeof(Empty))
                    {
                        await command.HandleReceivedCommandAsync(this, null);
                        OnHandshakeStatusChanged(false, HandshakeStep.GetEventBitOn, eventBit, eventAck, true, false, null, null, null, null);
                        return;
                    }

                    // Read through dynamic, so the DataInput member is resolved at run time from
                    // the command's concrete type.
                    TAddress inputAddress = ((dynamic)command).Address.DataInput;
                    // The factory supplies both the decoder and the number of elements to read for
                    // this input type.
                    var (deserializer, inputCount) = _serializationFactory.GetDeserializer(commandInputType);
                    
                    // DynamicData has no fixed size, so the count comes from the command's own
                    // InputData; for example, a BlockCount of 6 reads 6 elements. Other command
                    // types keep the factory's count.
                    if (commandInputType == typeof(DynamicData))
                    {
                        if (command is FunctionCommand<TAddress> funcCommand)
                        {
                            inputCount = funcCommand.InputData.BlockCount;
                        }
                        else if (command is ActionCommand<TAddress> actionCommand)
                        {
                            inputCount = actionCommand.InputData.BlockCount;
                        }
                    }
                    var readInput = Accessor.DataAccessor.ReadArray(inputAddress, inputCount, true);
                    if (readInput.Code != ExecuteCode.Success)
                    {
                        // On a failed input read the handler is never called and the read's code
                        // is returned, but eventBit is still cleared below.
                        result.Code = readInput.Code;
                        return;
                    }

                    object val = null;
                    // index serves only as a flag here: when it has a value, decoding goes
                    // straight through the factory deserializer, no status events are raised, and
                    // the handler gets null if decoding fails.
                    if (index?.HasValue == true)
                    {
                        if (deserializer.TryDeserialize(readInput.Result, commandInputType, out val)) 
                        {
                            await command.HandleReceivedCommandAsync(this, val);
                        }
                        else
                        {
                            await command.HandleReceivedCommandAsync(this, null);
                        }
                        
                    }
                    else
                    {
                        OnHandshakeStatusChanged(false, HandshakeStep.GetEventBitOn, eventBit, eventAck, true, false, new[]{inputAddress}, null, null, null);
                        // When this flag is true, the condition below short-circuits, so the
                        // factory deserializer is skipped for DynamicData.
                        bool hasCustomDeserialize = false;
                       
                        //动态数据类型
                        if (commandInputType == typeof(DynamicData))
                        {
                            hasCustomDeserialize = true;
                            // The `as` cast yields null if the read result is not a short array.
                            var stream = new ShortMemoryStream(readInput.Result as short[]);
                            if (command is FunctionCommand<TAddress> funcCommand)
                            {
                                // Deserialize fills the command's InputData in place; on failure
                                // val stays null, yet the handler still runs because
                                // hasCustomDeserialize is true.
                                if (funcCommand.InputData.Deserialize(stream))
                                {
                                    val = funcCommand.InputData;
                                }
                            }
                            else if (command is ActionCommand<TAddress> actionCommand)
                            {
                                if (actionCommand.InputData.Deserialize(stream))
                                {
                                    val = actionCommand.InputData;
                                }
                            }
                        }
                        // For the other types, the handler is skipped entirely when decoding
                        // fails.
                        if (hasCustomDeserialize||deserializer.TryDeserialize(readInput.Result, commandInputType, out val))
                        {
                            OnHandshakeStatusChanged(false, HandshakeStep.ReadInput, eventBit, eventAck, true, false, new[]{inputAddress}, null, new[]{val}, null);
                            await command.HandleReceivedCommandAsync(this, val);
                        }
                    }
                };
                // The lambda is awaited at once; a return inside it only ends the lambda, so the
                // event bit below is still cleared.
                await handleCommandAsync();
                
            }
            else
            {
                // The handshake's failing code is returned, and no handler runs.
                result=new(ack.Code);
            }
            // Clearing the event bit ends the handshake on both the success and the failure path.
            Accessor.SignalAccessor.WriteBool(eventBit.Value, false, true);
            OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, eventBit, eventAck, false, ack.Result,null);
            if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
            {
                _logger.LogTrace($"内部任务完成,Address:{eventAck},result:{ack.ToJson()}");
            }
            return result;
        }
        catch (Exception e)
        {
            // Rethrowing keeps the original stack; because the exception skips the write above,
            // the event bit is left set.
            throw;
        }
    }
    
    
    /// <summary>
    /// Sends the inputs with the handshake, then reads and decodes one return block per return
    /// address into the matching DynamicData.
    /// </summary>
    public async Task<ExecuteResult> SendDataWithReturnAsync(Address<TAddress> eventBit, Address<TAddress> eventAck, Address<TAddress>[] addressesInput,IEnumerable<DynamicData> inputs, Address<TAddress>[] addressesReturn, IEnumerable<DynamicData> returns, TimingSetting timingSetting)
    {
        // One address per input is required; for example, 2 addresses with 3 inputs throw before
        // the event bit is touched.
        if (addressesInput.Length!=inputs.Count())
        {
            throw new ArgumentException("地址输入个数与入参个数不一致");
        }

        var sendResult = await ReportHandshakeWithEventBitResultAsync(eventBit, eventAck, addressesInput, null, inputs.ToArray(), timingSetting);
       
        if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
        {
            _logger.LogTrace($"拿到通知结果,Address:{eventAck},result:{sendResult.ToJson()}");
        }
       
        var result = new ExecuteResult(ExecuteCode.Error);
        
        if (sendResult.Code == ExecuteCode.Success)
        {
            result.Code = ExecuteCode.Success;
            int index = 0;
            // Addresses and returns are paired by position; with 3 addresses and 2 returns, only 2
            // reads happen.
            foreach (var address in addressesReturn)
            {
                if (returns.Count()<=index)
                {
                    break;
                }

                var ret = returns.ElementAt(index++);
                // The length of each read is the matching return's BlockCount.
                var readRes = GetEles(address.Value, ret.BlockCount, false);
                if (readRes.Code != ExecuteCode.Success)
                {
                    
                    // A failed return read ends the loop with its code; eventBit is still cleared
                    // below.
                    result = new ExecuteResult(readRes.Code);
                    break;
                }
                var stream = new ShortMemoryStream(readRes.Result as short[]);
                // Deserialize fills ret in place, and only successfully decoded returns raise
                // ReadReturn.
                if (ret.Deserialize(stream))
                {
                    this.OnHandshakeStatusChanged(true, HandshakeStep.ReadReturn, eventBit, eventAck, false, sendResult.Result, addressesInput.Select(a=>a.Value), addressesReturn.Select(a=>a.Value), inputs, new object[]{ret});
                }
                else
                {
                    // The loop continues after a decode failure, and later successes do not reset
                    // this code; a later read failure would replace it.
                    result.Code = ExecuteCode.WriteFailed;
                }
            }
           
        }
        else
        {
            // The handshake's failing code is passed on, and no returns are read.
            result=new ExecuteResult(sendResult.Code);
        }
        // Cleared whatever the handshake or reads produced.
        Accessor.SignalAccessor.WriteBool(eventBit.Value, false, true);
        OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, eventBit, eventAck, false, sendResult.Result,addressesInput.Select(a=>a.Value), null, inputs, returns);
        if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value)))
        {
            _logger.LogTrace($"内部任务完成,Address:{eventAck},result:{sendResult.ToJson()}");
        }
        return result;
    }
    
    #endregion

  //2.下位机通知 1.置位eventBit 2.等待eventAck置为True 3.eventBit->False
   

    public async Task<ExecuteResult> SendDataWithEventBitAsync<TInput>(ActionAddressPacket<TAddress> addressPacket, TInput[] inputs, TimingSetting timingSetting)
    {
        var addressesInput = addressPacket.AddressesInput;
        // The values are boxed to object so the typed inputs fit the handshake call's value array.
        object[] inputValues = inputs.Cast<object>().ToArray();

        var sendResult =
           await ReportHandshakeWithEventBitResultAsync(addressPacket.EventBit, addressPacket.EventAck, addressesInput, null, inputValues,
                timingSetting);
       
        if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value)))
        {
            _logger.LogTrace($"拿到通知结果,Address:{addressPacket.EventAck},result:{sendResult.ToJson()}");
        }

        // Cleared whether or not the acknowledgement arrived.
        Accessor.SignalAccessor.WriteBool(addressPacket.EventBit.Value, false, true);
        OnHandshakeStatusChanged(true, HandshakeStep.SetEventBitOff, addressPacket.EventBit, addressPacket.EventAck, false, sendResult.Result,addressesInput.Select(a=>a.Value),null,inputValues,null);
        if (Config.ScanEventAcksLog.Enable && (Config.ScanEventAcksLog.Addresses.Length == 0 || Config.ScanEventAcksLog.Addresses.Contains(addressPacket.EventAck.Value)))
        {
            _logger.LogTrace($"内部任务完成,Address:{addressPacket.EventAck},result:{sendResult.ToJson()}");
        }
        // The handshake result is returned unchanged, including its Result payload.
        return sendResult;
    }
    #endregion
}
