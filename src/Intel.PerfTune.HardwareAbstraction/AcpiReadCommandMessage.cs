/*
 * Carries one ACPI read request for a device type and implementation byte, and runs it when the
 * command processor invokes ProcessHardwareCommand. The result or the failure is sent back to the
 * response method given at construction.
 */
using System;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
  /// <summary>
  /// For triggering an ACPI read of a device.
  /// </summary>
  public class AcpiReadCommandMessage : BaseHardwareCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
  {
    #region Data fields

    private UInt32 deviceType;
    private byte implementationType;
    #endregion

    #region Construction

    public AcpiReadCommandMessage(DeviceType deviceType, byte implementationType, HardwareCommandResponse cmdResponse, object exceptionContext)
      : base(exceptionContext)
    {
      this.Id = EventIdGenerator.GenerateEventId();
      this.deviceType = (UInt32)deviceType;
      this.implementationType = implementationType;
      // Use base implementation so that AFTER we send, we call back to the supplied method
      this.m_ResponseMethod = cmdResponse;
      m_DeviceReady = true;
    }

    #region IHardwareCommandProcessor Members

    void IHardwareCommandProcessor.ProcessHardwareCommand()
    {
      ErrorTypes retVal = ErrorTypes.NoError;

      IComparable returnValue = null;
      Exception ex = null;

      try
      {
        // Get the singleton acpi control object
        IAcpiControl acpi_dev = Intel.Utilities.IoC.Resolve<IAcpiControl>();

        // The constructor sets m_DeviceReady to true; when it is false no read is made and the
        // response carries HwDeviceNotReady with a null value.
        if (m_DeviceReady)
        {
          uint value;
          acpi_dev.AcpiRead(deviceType, (uint)implementationType, out value);
          // The uint from the driver is boxed as the IComparable result; it stays null on every
          // failure path.
          returnValue = value;
        }
        else
        {
          retVal = ErrorTypes.HwDeviceNotReady;
          ex = new HardwareException("Acpi read command device not ready");
        }
      }
      catch (Exception e)
      {
        // Any exception, including one from resolving IAcpiControl, becomes HwOtherError, with the
        // original kept as the inner exception.
        retVal = ErrorTypes.HwOtherError;
        ex = new HardwareException("Unexpected error in Acpi read command message", e);
      }

      // Called after the try block, so the callback gets a response whether the read worked or
      // not.
      HardwareCommandProcessor.RespondWithContextSwitch(
        m_ResponseMethod, this, this.m_MessageId.Value, retVal, returnValue, ex);
    }
    #endregion
    #endregion
  } // class AcpiReadCommandMessage
} // namespace Intel.PerfTune.HardwareAbstraction
