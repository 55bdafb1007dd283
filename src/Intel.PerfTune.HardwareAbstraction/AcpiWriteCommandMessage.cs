/*
 * Carries one ACPI write of a 32-bit value to a device type and implementation byte, performed
 * when ProcessHardwareCommand is invoked. Unlike the read message, the value sent back is a
 * success flag rather than data from the device.
 */
using System;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.DriverWrappers;
using Intel.Utilities;

namespace Intel.PerfTune.HardwareAbstraction
{
  public class AcpiWriteCommandMessage : BaseHardwareCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
  {
    #region Data fields

    private UInt32 deviceType;
    private byte implementationType;
    /// <summary>
    /// The value to write, fixed at construction and passed unchanged to AcpiWrite.
    /// </summary>
    private UInt32 value;
    #endregion

    #region Construction

    public AcpiWriteCommandMessage(DeviceType deviceType, byte implementationType, UInt32 value, HardwareCommandResponse cmdResponse, object exceptionContext)
      : base(exceptionContext)
    {
      this.Id = EventIdGenerator.GenerateEventId();
      this.deviceType = (UInt32)deviceType;
      this.implementationType = implementationType;
      this.value = value;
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

        // When m_DeviceReady is false no write is attempted and the response reports
        // HwDeviceNotReady.
        if (m_DeviceReady)
        {
          acpi_dev.AcpiWrite(deviceType, (uint)implementationType, value);                
        }
        else
        {
          retVal = ErrorTypes.HwDeviceNotReady;
          ex = new HardwareException("Acpi write command device not ready");
        }
      }
      catch (Exception e)
      {
        retVal = ErrorTypes.HwOtherError;
        ex = new HardwareException("Unexpected error in Acpi write command message", e);
      }


      // Example: a completed AcpiWrite leaves retVal at NoError, so the response value is true; a
      // not-ready device or any exception gives false, with ex describing why.
      returnValue = (retVal == ErrorTypes.NoError);

      // Called after the try block, so a response is sent on every path.
      HardwareCommandProcessor.RespondWithContextSwitch(
        m_ResponseMethod, this, this.m_MessageId.Value, retVal, returnValue, ex);
    }
    #endregion
    #endregion
  } // class AcpiWriteCommandMessage
} // namespace Intel.PerfTune.HardwareAbstraction
