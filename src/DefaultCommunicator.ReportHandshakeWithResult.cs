/*
 * Reports an event to the host through a handshake and collects whatever data comes back. Public
 * overloads take an event bit and optional acknowledge, or an address packet. They check the
 * required arguments and forward to a few shared core methods with any unused data slots left
 * default. The core methods skip the call when the remote side is offline, unless configuration
 * says to ignore remote status. Otherwise they queue the exchange in a concurrency-limited
 * collection looked up by the event-bit address, with the per-call timing or the configured
 * default. Every finished result is passed through OnExecuteFinished, while exceptions are logged
 * and rethrown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garretor.Comms.Accessors;
using Garretor.Comms.Communicators.Addresses;
using Garretor.Comms.Contracts;
using System.Text.Json;

namespace Garretor.Comms.Communicators;

public partial class DefaultCommunicator<TAddress, TEle, TConfig> : DefaultNoInteractionCommunicator<TAddress, TEle, TConfig>, ICommunicator<TAddress, TEle, TConfig>,
    IInternalCommunicator<TAddress>, IHostedService, IDisposable
{

	#region 报告上位机并尝试获取响应任务实现 多输入多输出
	/// <summary>
	/// Event-bit-only form: acknowledge, data addresses, inputs and return types are all forwarded
	/// as default.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(TAddress eventBit, TimingSetting? timingSetting
		= null)
	{
        return await ReportHandshakeWithResultMultipleAsync(eventBit, default, default, default, default, default, timingSetting);
	}
	/// <summary>
	/// Same as above but with an acknowledge address; data addresses, inputs and return types stay
	/// default.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(TAddress eventBit, TAddress? eventAck, TimingSetting? timingSetting
		= null)
	{
        return await ReportHandshakeWithResultMultipleAsync(eventBit, eventAck, default, default, default, default, timingSetting);
	}

	/// <summary>
	/// A packet without inputs leaves the input addresses and inputs default, and forwards the
	/// packet's own return addresses and DataReturnTypes.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(FunctionWithoutInputAddressPacketMultiple<TAddress> addressPacket, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		return await ReportHandshakeWithResultMultipleAsync(addressPacket.EventBit, addressPacket.EventAck,
			default, addressPacket.DataReturns, default, addressPacket.DataReturnTypes, timingSetting);
	}

	/// <summary>
	/// Caller-supplied return types replace the packet's DataReturnTypes; they are copied with
	/// ToArray, so a null sequence throws from LINQ rather than from the explicit checks here.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(FunctionWithoutInputAddressPacketMultiple<TAddress> addressPacket, IEnumerable<Type> returnTypes, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		return await ReportHandshakeWithResultMultipleAsync(addressPacket.EventBit, addressPacket.EventAck,
			default, addressPacket.DataReturns, default, returnTypes.ToArray(), timingSetting);
	}

	/// <summary>
	/// Inputs are copied to an array once before forwarding, and return types stay default because
	/// none are supplied.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(FunctionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		if (inputs is null)
		{
			throw new ArgumentNullException(nameof(inputs));
		}

		return await ReportHandshakeWithResultMultipleAsync(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInputs, addressPacket.DataReturns, inputs.ToArray(), default, timingSetting);
	}

	/// <summary>
	/// Like the previous overload, but explicit return types are also copied to an array and
	/// forwarded.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(FunctionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, IEnumerable<Type> returnTypes, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		if (inputs is null)
		{
			throw new ArgumentNullException(nameof(inputs));
		}

		return await ReportHandshakeWithResultMultipleAsync(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInputs, addressPacket.DataReturns, inputs.ToArray(), returnTypes.ToArray(), timingSetting);
	}

	#endregion
	#region 报告上位机并尝试获取响应任务实现 与ReportHandshakeWithResultMultipleAsync等价
	/// <summary>
	/// Single-value counterparts of the overloads above; these all forward to the non-generic core
	/// that takes DynamicData input and output.
	/// </summary>
	public async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(TAddress eventBit, TimingSetting? timingSetting
		= null)
	{
        return await ReportHandshakeWithResultAsync(eventBit, default, default, default, default, default, timingSetting);
	}
	public async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(TAddress eventBit, TAddress? eventAck, TimingSetting? timingSetting
		= null)
	{
        return await ReportHandshakeWithResultAsync(eventBit, eventAck, default, default, default, default, timingSetting);
	}

	public async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(FunctionWithoutInputAddressPacket<TAddress> addressPacket, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}

		return await ReportHandshakeWithResultAsync(addressPacket.EventBit, addressPacket.EventAck,
			default, addressPacket.DataReturn, default, default, timingSetting);
	}

	/// <summary>
	/// An output equal to default is rejected with ArgumentNullException; input stays default
	/// because the packet has no input address.
	/// </summary>
	public async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(FunctionWithoutInputAddressPacket<TAddress> addressPacket, DynamicData output, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		if (output == default)
		{
			throw new ArgumentNullException(nameof(output));
		}

		return await ReportHandshakeWithResultAsync(addressPacket.EventBit, addressPacket.EventAck,
			default, addressPacket.DataReturn, default, output, timingSetting);
	}

	/// <summary>
	/// The input is required here and written through the packet's DataInput; output stays default.
	/// </summary>
	public async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(FunctionAddressPacket<TAddress> addressPacket, DynamicData input, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		if (input == default)
		{
			throw new ArgumentNullException(nameof(input));
		}

		return await ReportHandshakeWithResultAsync(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInput, addressPacket.DataReturn, input, default, timingSetting);
	}

	/// <summary>
	/// Both input and output must be non-default before anything is forwarded.
	/// </summary>
	public async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(FunctionAddressPacket<TAddress> addressPacket, DynamicData input, DynamicData output, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		if (input == default)
		{
			throw new ArgumentNullException(nameof(input));
		}
		if (output == default)
		{
			throw new ArgumentNullException(nameof(output));
		}

		return await ReportHandshakeWithResultAsync(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInput, addressPacket.DataReturn, input, output, timingSetting);
	}

	#endregion
	#region 报告上位机并获取响应任务实现
	/// <summary>
	/// TInput is fixed to object? and the input is default, so only DataReturn and TResult decide
	/// what is read back.
	/// </summary>
	public async Task<ExecuteResult<TResult>> ReportHandshakeWithResultAsync<TResult>(FunctionWithoutInputAddressPacket<TAddress> addressPacket, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}

		// Routes to the six-argument generic core, which has no output parameter.
		return await ReportHandshakeWithResultAsync<object?, TResult>(addressPacket.EventBit, addressPacket.EventAck,
			default, addressPacket.DataReturn, default, timingSetting);
	}

	/// <summary>
	/// Unlike the DynamicData overloads, the input is not checked, so a null or default value is
	/// forwarded as is.
	/// </summary>
	public async Task<ExecuteResult<TResult>> ReportHandshakeWithResultAsync<TInput, TResult>(FunctionAddressPacket<TAddress> addressPacket, TInput input, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}

		return await ReportHandshakeWithResultAsync<TInput, TResult>(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInput, addressPacket.DataReturn, input, timingSetting);
	}

	#endregion
	#region 报告上位机并获取响应任务实现

	/// <summary>
	/// Action packets only supply event bit and acknowledge, so every data slot reaches the core as
	/// default.
	/// </summary>
	public async Task<ExecuteResult<Contracts.DynamicData>> ReportHandshakeWithResultAsync(ActionAddressPacket<TAddress> addressPacket, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}

		return await ReportHandshakeWithResultAsync(addressPacket.EventBit, addressPacket.EventAck,
			default, default, default, default, timingSetting);
	}

	/// <summary>
	/// The return address is default; the generic core turns that into an empty Address, so nothing
	/// is read back and TResult is DynamicData.
	/// </summary>
	public async Task<ExecuteResult<Contracts.DynamicData>> ReportHandshakeWithResultAsync<TInput>(ActionAddressPacket<TAddress> addressPacket, TInput input, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}

		return await ReportHandshakeWithResultAsync<TInput, Contracts.DynamicData>(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInput, default, input, timingSetting);
	}

	#endregion
	#region 报告上位机并获取响应任务实现


	/// <summary>
	/// Multiple-value action form with no data: only event bit and acknowledge are forwarded.
	/// </summary>
	public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(ActionAddressPacketMultiple<TAddress> addressPacket, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}

		return await ReportHandshakeWithResultMultipleAsync(addressPacket.EventBit, addressPacket.EventAck,
			default, default, default, default, timingSetting);
	}


    /// <summary>
    /// Inputs are written through DataInputs, and no return addresses or return types are supplied.
    /// </summary>
    public async Task<ExecuteResult<object[]>> ReportHandshakeWithResultMultipleAsync(ActionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<object> inputs, TimingSetting? timingSetting = null)
	{
		if (addressPacket is null)
		{
			throw new ArgumentNullException(nameof(addressPacket));
		}
		if (inputs is null)
		{
			throw new ArgumentNullException(nameof(inputs));
		}

		return await ReportHandshakeWithResultMultipleAsync(addressPacket.EventBit, addressPacket.EventAck,
			addressPacket.DataInputs, default, inputs.ToArray(), default, timingSetting);
	}

	#endregion

	/// <summary>
	/// 上位机执行流程：异步版本
	/// 同时只允许一个相同[地址<see cref="Address"/>]的任务进行，通过异步方法实现，存在等待的情况
	/// </summary>
	/// <param name="addressPacket">用于上位机握手的地址合集</param>
	/// <param name="inputs">输入数据</param>
	/// <param name="returns">返回数据</param>
	/// <param name="timingSetting">时间配置</param>
	/// <returns>结果</returns>
	async Task<ExecuteResult> ReportHandshakeAsync(FunctionAddressPacketMultiple<TAddress> addressPacket, IEnumerable<DynamicData> inputs, IEnumerable<DynamicData> returns,
		TimingSetting? timingSetting)
	{
		// The packet is unpacked first so the offline path and the queued exchange both report
		// against the same eventBit.
		var eventBit = addressPacket.EventBit;
		var eventAck = addressPacket.EventAck;
		var addressInputs = addressPacket.DataInputs;
		var addressReturns = addressPacket.DataReturns;

		// When status is not ignored and the remote side is offline, the failure from
		// CheckRemoteOnline is wrapped and still passed through OnExecuteFinished.
		if (!Config.IgnoreRemoteStatus.EnableHandshakeReport)
		{
			if (!CheckRemoteOnline(out var packResult))
			{
				return OnExecuteFinished(new ExecuteResult(packResult), eventBit);
			}
		}

		try
		{
			// The collection is looked up by eventBit, so calls with different event bits do not
			// wait on each other here.
			var limitedConcurrencyTaskCollection = GetLimitedConcurrencyTaskCollectionByAddress(eventBit);
			//获取超时设置 注意NoInteractionCommunicator构造函数中有对Config.TimingSetting是否为空的检查
			timingSetting = timingSetting ?? Config.TimingSetting;
			// AddTask is awaited to obtain the queued task, and that task is awaited next for the
			// ExecuteResult. TimeSpanCD from the chosen timing is passed as the queue timeout.
			var task = await limitedConcurrencyTaskCollection.AddTask(async () => await
			SendDataWithReturnAsync(eventBit, eventAck, addressInputs, inputs, addressReturns, returns,
			timingSetting), timeOut: timingSetting.TimeSpanCD).ConfigureAwait(false);
			var result = await task;
			// Tracing only runs when it is enabled and the acknowledge address is in the
			// configured list.
			if (Config.ScanEventAcksLog.Enable && Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value))
			{
				_logger.LogTrace($"返回内部任务结果,Address:{eventAck},result:{result.ToJson()}");
			}
			return OnExecuteFinished(result, eventBit);
		}
		catch (Exception ex)
		{
			// The exception is logged under the method name and rethrown unchanged, so
			// OnExecuteFinished is not called on this path.
			_logger.LogError(ex, "ReportHandshakeAsync");
			throw;
		}
	}

	/// <summary>
	/// Adapter that forwards every argument, output included, to the generic form with both type
	/// arguments set to DynamicData.
	/// </summary>
	async Task<ExecuteResult<DynamicData>> ReportHandshakeWithResultAsync(TAddress eventBit, TAddress? eventAck, Address<TAddress>? dataInput, Address<TAddress>? dataReturn, DynamicData input, DynamicData output, TimingSetting? timingSetting)
	{
		return await ReportHandshakeWithResultAsync<DynamicData, DynamicData>(eventBit, eventAck, dataInput, dataReturn, input, output, timingSetting);
	}

    async Task<ExecuteResult<TResult>> ReportHandshakeWithResultAsync<TInput, TResult>(TAddress eventBit, TAddress? eventAck, Address<TAddress>? dataInput, Address<TAddress>? dataReturn, TInput? input, TimingSetting? timingSetting)
	{
		// Same remote-status gate as the multiple-value path, wrapped as a typed
		// ExecuteResult<TResult>.
		if (!Config.IgnoreRemoteStatus.EnableHandshakeReport)
		{
			if (!CheckRemoteOnline(out var packResult))
			{
				return OnExecuteFinished(new ExecuteResult<TResult>(packResult), eventBit);
			}
		}

		try
		{
			// The per-address collection and the timing fallback work as in ReportHandshakeAsync;
			// a null timingSetting falls back to Config.TimingSetting.
			var limitedConcurrencyTaskCollection = GetLimitedConcurrencyTaskCollectionByAddress(eventBit);
			//获取超时设置 注意NoInteractionCommunicator构造函数中有对Config.TimingSetting是否为空的检查
			timingSetting = timingSetting ?? Config.TimingSetting;
			// A missing acknowledge becomes an address without a value, so nothing is awaited; a
			// missing return address reads no value.
			var task = await limitedConcurrencyTaskCollection.AddTask(async () => await
			SendDataNoEventBitOffAsync<TInput, TResult>(eventBit, ToAddress(eventAck), dataInput, dataReturn ?? new Address<TAddress>(), input,
			timingSetting), timeOut: timingSetting.TimeSpanCD).ConfigureAwait(false);
			// This second await yields the typed result of the queued exchange.
			var result = await task;
			// eventAck is checked for a value here because single-value overloads can forward a
			// default acknowledge.
			if (Config.ScanEventAcksLog.Enable && eventAck.HasValue && Config.ScanEventAcksLog.Addresses.Contains(eventAck.Value))
			{
				_logger.LogTrace($"返回内部任务结果,Address:{eventAck},result:{result.ToJson()}");
			}
			// Success results are also passed through OnExecuteFinished with the event-bit
			// address, matching the offline path.
			return OnExecuteFinished(result, eventBit);
		}
		catch (Exception ex)
		{
			// Logged under this method's name and rethrown, so callers see the original exception.
			_logger.LogError(ex, "ReportHandshakeWithResultAsync");
			throw;
		}
	}
}
