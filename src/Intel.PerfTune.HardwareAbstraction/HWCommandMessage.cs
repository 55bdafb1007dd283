/*
 * Describes a hardware command message and the callback that reports its outcome: the sending
 * message, a status, a return value and any exception.
 */
using System;
using Intel.PerfTune.CommonDefs;

namespace Intel.PerfTune.HardwareAbstraction
{
    public interface IHardwareCommandMessage
    {
        object ExceptionContext { get; }

        HardwareCommandResponse ResponseHandler
        { set; }

        EventId Id
        { get; set; }
    }

    public delegate void HardwareCommandResponse(IHardwareCommandMessage sender, ErrorTypes status, object ReturnValue, Exception ErrorInfo);

}
