using System;
using System.Collections.Generic;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.HardwareAbstraction;

namespace Intel.PerfTune.DeviceData
{
    /// <summary>
    /// Base for the per-DIMM temperature monitors. It accepts only the ids Dimm0TempMon through
    /// Dimm7TempMon and builds a single SMBus word read of the TSP_TEMP register. Subclasses must
    /// override GetValueFromData and Clone, because the versions here throw.
    /// </summary>
    internal abstract class DimmThermalDataMonitor<T> : MonitorItemData<T>
    where T : struct, IComparable
  {
    #region Construction

    /// <summary>
    /// Constructor without warning and critical ranges.
    /// </summary>
    public DimmThermalDataMonitor(ItemId item_id, T range_min, T range_max)
      : base(item_id, range_min, range_max)
    {
      // Check id is valid for this class
      if (item_id < ItemId.Dimm0TempMon || item_id > ItemId.Dimm7TempMon)
      {
        // The base constructor has already run by this point. The check relies on the DIMM ids
        // being contiguous in ItemId, so any id outside that span is rejected before the object
        // can be used.
        throw new ArgumentException("item_id is not valid for this class: " + item_id.ToString(), "item_id");
      }
    }   // Constructor()

    /// <summary>
    /// Constructor with warning and critical ranges.
    /// </summary>
    /// <param name="item_id">id</param>
    /// <param name="range_min">min reading supported</param>
    /// <param name="range_max">max reading supported</param>
    /// <param name="normal_min">min reading of the normal range</param>
    /// <param name="normal_max">max reading of the normal range</param>
    /// <param name="warning_danger_low">warning trigger left of normal range; danger trigger left of this value</param>
    /// <param name="warning_danger_high">warning trigger right of normal range; danger trigger right of this value</param>
    public DimmThermalDataMonitor(ItemId item_id,
                                  T range_min, T range_max,
                                  T normal_min, T normal_max,
                                  T warning_danger_low, T warning_danger_high)
      : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
    {
      // Check id is valid for this class
      if (item_id < ItemId.Dimm0TempMon || item_id > ItemId.Dimm7TempMon)
      {
        throw new ArgumentException("item_id is not valid for this class: " + item_id.ToString(), "item_id");
      }
    }   // Constructor()

    #endregion

    #region IMonitor Members

    public override List<IHardwareCommandMessage> GetInitializationMessage(HardwareCommandResponse hwResponse, object exceptionContext)
    {
      return new List<IHardwareCommandMessage>();
    }

    /// <summary>
    /// Returns exactly one read message for a recognised DIMM id. The list is empty only if the
    /// address lookup yields zero, and any other id throws.
    /// </summary>
    public override List<IHardwareCommandMessage> GetReadMessage(HardwareCommandResponse hwResponse, object exceptionContext)
    {
      List<IHardwareCommandMessage> msg_list = new List<IHardwareCommandMessage>();

      // Smbus configuration
      byte regAddr = (byte)TspRegisters.TSP_TEMP;
      // Zero marks "no address" and is never sent. It also gives the catch block a defined value
      // to report if the lookup fails part way.
      byte dimmAddr = 0;

      // The ItemId must be from the list of DimmTemperatureItems, i.e. check they are in the right range
      if (IdOfItem >= ItemId.Dimm0TempMon && IdOfItem <= ItemId.Dimm7TempMon)
      {
        try
        {
          #region Get the base SMBus address of temperature reading

          switch (IdOfItem) 
          {
            case ItemId.Dimm0TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG00;
              break;
            case ItemId.Dimm1TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG01;
              break;
            case ItemId.Dimm2TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG02;
              break;
            case ItemId.Dimm3TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG03;
              break;
            case ItemId.Dimm4TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG04;
              break;
            case ItemId.Dimm5TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG05;
              break;
            case ItemId.Dimm6TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG06;
              break;
            case ItemId.Dimm7TempMon:
              dimmAddr = (byte) SmbusAddressDimmPerf.SEG07;
              break;
            default:
              // Unreachable while the range check above holds. Zero here suppresses the message
              // instead of addressing device zero.
              dimmAddr = 0x00;
              break;
          }

          // Create list of messages
          if (dimmAddr != 0)
          {
            // Slave is 7bit so need to shift by 1 (ACPI mmessages expect slave as 8bit)
            msg_list.Add(new SmbusWordReadCommandMessage((byte)(dimmAddr >> 1), regAddr, hwResponse, exceptionContext));
          }
          #endregion
        }
        catch 
        {
          // Any exception raised while building the message is replaced by this one. It reports
          // the id and whatever address had been reached, which is zero if the failure came before
          // the lookup.
          throw new Exception("Unable to DIMM temperature for ItemId: " + IdOfItem.ToString() + " at address: " + dimmAddr.ToString());
        }
      }
      else
      {
        throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
      }

      return msg_list;
    }

    public override T GetValueFromData(object hardwareData)
    {
      throw new Exception("GetValueFromData() must be overridden");
    }

    #endregion

    #region ICloneable Members

    public override object Clone()
    {
      throw new Exception("Clone() must be overridden");
    }

    #endregion


  }   // class DimmThermalDataMonitor
  #region Class DimmTemperatureFloatMonitor

  internal class DimmTemperatureFloatMonitor : DimmThermalDataMonitor<float>
  {
    #region Construction

    public DimmTemperatureFloatMonitor(ItemId item_id, float range_min, float range_max)
      : base(item_id, range_min, range_max)
    {
    }   // Constructor()


    /// <summary>
    /// Constructor with warning and critical ranges.
    /// </summary>
    /// <param name="item_id">id</param>
    /// <param name="range_min">min reading supported</param>
    /// <param name="range_max">max reading supported</param>
    /// <param name="normal_min">min reading of the normal range</param>
    /// <param name="normal_max">max reading of the normal range</param>
    /// <param name="warning_danger_low">warning trigger left of normal range; danger trigger left of this value</param>
    /// <param name="warning_danger_high">warning trigger right of normal range; danger trigger right of this value</param>
    public DimmTemperatureFloatMonitor(ItemId item_id, 
                                       float range_min, float range_max,
                                       float normal_min, float normal_max,
                                       float warning_danger_low, float warning_danger_high)
      : base(item_id, range_min, range_max, normal_min, normal_max, warning_danger_low, warning_danger_high)
    {
    }   // Constructor()

    #endregion

    #region Base Data Members Overrides

    /// <summary>
    /// The temperature is a 13-bit two's-complement count in units of 0.0625 degrees. The byte that
    /// sits in the low half of the read word carries the sign and the top bits. For example, 0x9001
    /// gives 0x0190 = 400, and 400 × 0.0625 = 25.0.
    /// </summary>
    public override float GetValueFromData(object hardwareData)
    {
      if (IdOfItem >= ItemId.Dimm0TempMon && IdOfItem <= ItemId.Dimm7TempMon)
      {
        // Result is 16b - MSB 1st
        UInt16 temp_16 = (UInt16) hardwareData;
        byte temp_msb = (byte)(temp_16 >> 8);
        byte temp_lsb = (byte)temp_16;
 
        float ret_val;

        // Multiply by scaling factor to get temperature in float format.
        float scaling = (float)0.0625;

        // Bit 4 of that byte is the sign bit of the 13-bit value.
        if ((temp_lsb & 0x10) != 0)
        {
          // Temp < 0
          temp_16 = (UInt16)(((temp_lsb & (byte)0x1F) << 8) | temp_msb);
          // Negates in 16 bits, and the 13-bit mask below keeps the magnitude. For 0xF01F: 0x1FF0
          // = 8176, negated and masked gives 16, and -16 × 0.0625 = -1.0.
          temp_16 = (UInt16)(~temp_16 + 1);
          temp_16 = (UInt16)(temp_16 & 0x1FFF);
          ret_val = -(float)temp_16;
          ret_val *= scaling;
        }
        else
        {
          // Temp >= 0
          temp_16 = (UInt16)(((temp_lsb & (byte)0x1F) << 8) | temp_msb);
          ret_val = (float)temp_16;
          ret_val *= scaling;
        }

        return ret_val;
      }
      else 
      {
        throw new Exception("Unhandled ItemId: " + IdOfItem.ToString());
      }
    }   // GetValueFromData()

    public override object Clone()
    {
      // Uses the full constructor so the normal range and the warning thresholds carry over to the
      // copy.
      return new DimmTemperatureFloatMonitor(IdOfItem, Minimum, Maximum, NormalMin, NormalMax, LowWarningThreshold, HighWarningThreshold);
    }

    #endregion

  }   // class DimmTemperatureFloatMonitor
  #endregion

} // namespace Intel.PerfTune.DeviceData
