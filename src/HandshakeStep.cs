namespace Garretor.Comms.Communicators {

    /// <summary>
    /// Handshake steps in their usual order; the numbers in the comments are protocol phases, and
    /// several members share a phase.
    /// </summary>
    public enum HandshakeStep {
        WriteInput,              // Step 1: Operator writes input data to DataInput
        SetEventBitOn,           // Step 2: Operator triggers EventBit = ON
        GetEventBitOn,           // Step 2: Operator gets EventBit is ON
        ReadInput,               // Step 3: Responder reads input upon ON event
        WriteReturn,             // Step 3: Responder writes return into DataReturn
        SetEventAckOn,           // Step 4: Responder sets EventAck = ON
        GetEventAckOn,           // Step 4: Responder gets EventAck is ON
        ReplyResultOk,           // Step 4: Operator got EventAck in time
        ReplyResultFailed,       // Step 4: Operator got no EventAck in time
        /// <summary>
        /// Raised when EventAck is still on from an earlier cycle as a new request arrives.
        /// </summary>
        RaiseAlarmEventAck,      // Alarm: EventAck already ON when Request triggered
        ClearInput,              // Step 5: Operator clears DataInput
        ReadReturn,              // Step 6: Operator reads result from DataReturn
        SetEventBitOff,          // Step 6: Operator ends request: EventBit = OFF
        GetEventBitOff,          // Step 6: Operator gets EventBit is OFF
        RaiseAlarmEventBitOff,   // Alarm: EventBit still ON after EventAck = OFF (operator fault)
        /// <summary>
        /// The responder clears EventAck only at the start of the next cycle, so a pending ack
        /// blocks the next request.
        /// </summary>
        SetEventAckOff,          // Step 1 (next cycle): Responder resets EventAck = OFF
        ClearReturn,             // Operator Clear Return Value
        GetEventAckOff,          // Step 1 (next cycle): Operator resets as EventAck is OFF
    }
}
