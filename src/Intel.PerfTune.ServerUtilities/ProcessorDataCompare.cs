/*
 * Describes bit fields inside 64-bit processor register values and provides helpers to test, mask,
 * build and scale them. Each public method looks up a ProcessorDataType in one switch-based table
 * to get the field's bit offset and width, plus either a numeric range with a step or an
 * active-high flag for single-bit switches, and then applies shift and mask arithmetic. An unknown
 * type makes Compare return false and makes the other public methods throw KeyNotFoundException.
 * GetCurrentValue takes an AND mask such as the one GetAndMaskForDataType returns for the same
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace Intel.PerfTune.ServerUtilities
{
    public static class ProcessorDataCompare
    {
        /// <summary>
        /// Holds one field's layout, either numeric or a single-bit switch. The getters for the
        /// kind that was not set throw a plain Exception instead of returning a default.
        /// </summary>
        public struct ProcessorSettingData
        {
            /// <summary>
            /// Numeric field: offset and width locate the raw bits, and min, max and step describe
            /// the scaled range, while active-high stays null.
            /// </summary>
            public ProcessorSettingData(ushort offset, ushort width, float minValue, float maxValue, float step)
            {
                m_Offset = offset;
                m_Width = width;
                m_MinValue = minValue;
                m_MaxValue = maxValue;
                m_Step = step;
                m_ActiveHigh = null;
            }
            /// <summary>
            /// activeHigh says whether enabling the feature maps to bit value 1. When it is false,
            /// the bit is written as 1 to disable, as GetOrMaskForDataType(bool) applies.
            /// </summary>
            public ProcessorSettingData(ushort offset, ushort width, bool activeHigh)
            {
                m_Offset = offset;
                m_Width = width;
                m_MinValue = null;
                m_MaxValue = null;
                m_Step = null;
                m_ActiveHigh = activeHigh;
            }


            readonly ushort m_Offset;
            public ushort ProcessorDataOffset { get { return m_Offset; } }
            readonly ushort m_Width;
            public ushort ProcessorDataWidth { get { return m_Width; } }
            /// <summary>
            /// These are nullable so the struct records which kind it is, and null here marks a
            /// switch field.
            /// </summary>
            readonly float? m_MaxValue;
            public float ProcessorDataMaxValue
            {
                get
                {
                    if (m_MaxValue != null)
                        return m_MaxValue.Value;
                    else
                        throw new Exception("No Maximum Value exists for this ProcessorSettingData entry");
                }
            }
            readonly float? m_MinValue;
            public float ProcessorDataMinValue
            {
                get
                {
                    if (m_MinValue != null)
                        return m_MinValue.Value;
                    else
                        throw new Exception("No Minimum Value exists for this ProcessorSettingData entry");
                }
            }
            readonly float? m_Step;
            public float ProcessorDataStepSize
            {
                get
                {
                    if (m_Step != null)
                        return m_Step.Value;
                    else
                        throw new Exception("No Step value exists for this ProcessorSettingData entry");
                }
            }
            readonly bool? m_ActiveHigh;
            public bool ProcessorDataEnableActiveHigh
            {
                get
                {
                    if (m_ActiveHigh != null)
                        return m_ActiveHigh.Value;
                    else
                        throw new Exception("No Active High information exists for this ProcessorSettingData entry");
                }
            }
        }

        /// <summary>
        /// All masks span 64 bits, so any field bit at position 64 or higher is dropped.
        /// </summary>
        static readonly UInt16 DataSize = 64;

        /// <summary>
        /// Returns true only when every bit of the field is 1 in value, so an 8-bit ratio field
        /// needs all eight bits set (0xFF).
        /// </summary>
        private static bool _BitCompare(UInt16 offset, UInt16 width, UInt64 value)
        {
            bool returnVal = false;
            UInt64 andValue = 0;
            // Create a bit-array consitng of 64 bits
            BitArray bitArray = new BitArray(DataSize);

            int index = 0;
            // if we have to and with the value... and the value comes after offset and before offset + width
            // set all the rest to zero
            
            for (index = 0; index < DataSize; index++)
            {
                // This sets bits offset through offset+width-1, so offset 47 with width 1 sets
                // only bit 47.
                if ((index >= offset) && (index < (width+offset)))
                {
                    bitArray.Set(index, true);
                }
            }


            // We have ANDmask, and access offset + width worth of bits from value
            // check if they are all the same, if they are - return true. else
            // return false
            UInt64 ANDmask = _BitsToUlong64(bitArray);
            // The masked value is compared with the mask itself, so a partial match fails: for a
            // 3-bit field at bit 17 (mask 0xE0000), value 0x60000 gives false.
            andValue = value & ANDmask;
            if (andValue == ANDmask)
            {
                returnVal = true;
            }
            else
            {
                returnVal = false;
            }
            
            return returnVal;
        }

        /// <summary>
        /// This builds the same mask as _BitCompare, width ones starting at bit offset, so offset
        /// 16 with width 15 gives 0x7FFF0000.
        /// </summary>
        private static UInt64 _GetAndMask(UInt16 offset, UInt16 width)
        {

            UInt64 andMask = 0;
            // Create a bit-array consitng of 64 bits
            BitArray bitArray = new BitArray(DataSize);

            int index = 0;
            // if we have to and with the value... and the value comes after offset and before offset + width
            // set all the rest to zero

            for (index = 0; index < DataSize; index++)
            {
                if ((index >= offset) && (index < (width + offset)))
                {
                    bitArray.Set(index, true);
                }
            }
            
            andMask = _BitsToUlong64(bitArray);

            return andMask;
        }

        /// <summary>
        /// Shifts the raw value into the field position without masking it to the field's width, so
        /// callers keep index below 2^width. Index 5 at offset 8 gives 0x500.
        /// </summary>
        private static UInt64 _GetOrMask(UInt16 offset, UInt16 width, UInt64 index)
        {
            UInt64 orMask = 0;

            orMask = index << offset;

            return orMask;
        }

        /// <summary>
        /// Gives a single bit at offset when level is true and zero otherwise, so offset 38 with
        /// true gives 0x4000000000.
        /// </summary>
        private static UInt64 _GetOrMask(UInt16 offset, bool level)
        {
            UInt64 orMask;
            if (level == true)
            {
                orMask = 0x01;
            }
            else
            {
                orMask = 0x00;
            }

            orMask = orMask << offset;

            return orMask;
        }

        /// <summary>
        /// Bit i of the array adds 2^i, so array index 0 becomes the least significant bit of the
        /// result.
        /// </summary>
        private static UInt64 _BitsToUlong64(BitArray bitArray)
        {
            UInt64 returnVal = 0;
            int index = 0;

            // The multiplier doubles on each pass. After bit 63 it wraps to zero in the default
            // unchecked context, but by then it is no longer used.
            UInt64 multiplier = 0x01;
            UInt64 bitVal = 0x00;


            for (index = 0; index < bitArray.Length; index++)
            {
                if ( bitArray[index] == true)
                {
                    bitVal = 0x00000001;
                }
                else
                {
                    bitVal = 0x00000000;
                }

                returnVal += (bitVal * multiplier);

                multiplier *= 2;
            }

            return returnVal;
        }

        /// <summary>
        /// The result is count times steps, so count 40 with steps 1/8 gives 5.0.
        /// </summary>
        private static float _GetNextValue(UInt64 count, float minVal, float steps)
        {
            float returnVal;

            returnVal = count;

            returnVal = returnVal * steps;

            return returnVal;
        }

        /// <summary>
        /// This is the number of distinct raw values a field of this width can hold: width 8 gives
        /// 256 and width 15 gives 32768. C# takes a ulong shift count modulo 64, so width must stay
        /// below 64.
        /// </summary>
        private static UInt64 _GetTotalNoOfValues(UInt16 width)
        {
           
            UInt64 num = 0;
            num = 1UL << width;
            return num;
        }

        /// <summary>
        /// Maps each type to its field layout. Several entries share an offset and width, such as
        /// offset 0 with width 15, so the type only makes sense against the 64-bit value it belongs
        /// to.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private static ProcessorSettingData _GetProcessorSettingData(ProcessorDataType input)
        {
            ProcessorSettingData returnVal;
            switch (input)
            {
                case ProcessorDataType.PROCESSOR_TURBO_MODE_AVAILABLE: // used for access
                    returnVal = new ProcessorSettingData(1, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_ENABLE: // used for writes..
                    // This switch at bit 38 is active low, so enabling it means writing 0.
                    returnVal = new ProcessorSettingData(38, 1, false);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_ONE_CORE_MAX_RATIO:
                    returnVal = new ProcessorSettingData(0, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_TWO_CORE_MAX_RATIO:
                    returnVal = new ProcessorSettingData(8, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_THREE_CORE_MAX_RATIO:
                    returnVal = new ProcessorSettingData(16, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_FOUR_CORE_MAX_RATIO:
                    returnVal = new ProcessorSettingData(24, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_FIVE_CORE_MAX_RATIO:
                    returnVal = new ProcessorSettingData(32, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_SIX_CORE_MAX_RATIO:
                    returnVal = new ProcessorSettingData(40, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_CURRENT_POWER_MAX_ENABLE:
                    returnVal = new ProcessorSettingData(29, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_POWER_MAX:
                    // A 15-bit raw value in steps of 1/8 reaches at most 32767 × 0.125 = 4095.875,
                    // just under the listed maximum of 4096.
                    returnVal = new ProcessorSettingData(0, 15, 0, 4096, (1f / 8));
                    break;
                case ProcessorDataType.PROCESSOR_TURBO_MODE_CURRENT_MAX:
                    returnVal = new ProcessorSettingData(16, 15, 0, 4096, (1f / 8));
                    break;
                case ProcessorDataType.PROCESSOR_RATIO_LIMIT_PROGRAMMABLE:
                    returnVal = new ProcessorSettingData(28, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_TCC_OFFSET_PROGRAMMABLE:
                    returnVal = new ProcessorSettingData(30, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_SHORT_POWER_LIMIT:
                    returnVal = new ProcessorSettingData(32, 15, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_SHORT_POWER_ENABLED:
                    returnVal = new ProcessorSettingData(47, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_MAX_POWER:
                    returnVal = new ProcessorSettingData(32, 15, 0, 1000, 1);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_MIN_POWER: // used for reading/access
                    returnVal = new ProcessorSettingData(16, 15, 0, 1000, 1);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_EXT_POWER_ENABLED: // used for access here..
                    returnVal = new ProcessorSettingData(15, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_EXT_POWER_LIMIT: // watts - used for setting
                    returnVal = new ProcessorSettingData(0, 15, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_LOCK: // used for access here
                    returnVal = new ProcessorSettingData(63, 1, false);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_POWER_UNIT:
                    returnVal = new ProcessorSettingData(0, 3, 0, 1000, 1);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_TIME_UNIT:
                    returnVal = new ProcessorSettingData(16, 4, 0, 1000, 1);
                    break;
                case ProcessorDataType.PROCESSOR_PACKAGE_MAX_TIME:
                    returnVal = new ProcessorSettingData(48, 7, 0, 1000, 1);
                    break;
                case ProcessorDataType.PROCESSOR_IACORE_POWER_LIMIT:
                    returnVal = new ProcessorSettingData(0, 15, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_IACORE_POWER_LIMIT_ENABLED:
                    returnVal = new ProcessorSettingData(15, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_IACORE_LOCKED:
                    returnVal = new ProcessorSettingData(31, 1, false);
                    break;
                case ProcessorDataType.PROCESSOR_IACORE_TIME_WINDOW:
                    returnVal = new ProcessorSettingData(17, 7, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_GFXCORE_POWER_LIMIT:
                    returnVal = new ProcessorSettingData(0, 15, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_GFXCORE_POWER_LIMIT_ENABLED:
                    returnVal = new ProcessorSettingData(15, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_GFXCORE_LOCKED:
                    returnVal = new ProcessorSettingData(31, 1, false);
                    break;
                case ProcessorDataType.PROCESSOR_GFXCORE_TIME_WINDOW:
                    returnVal = new ProcessorSettingData(17, 7, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_IACORE_CURRENT_LOCKED:
                    returnVal = new ProcessorSettingData(31, 1, false);
                    break;
                case ProcessorDataType.PROCESSOR_IACORE_CURRENT_LIMIT:
                    returnVal = new ProcessorSettingData(0, 13, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_GFXCORE_CURRENT_LOCKED:
                    returnVal = new ProcessorSettingData(31, 1, false);
                    break;
                case ProcessorDataType.PROCESSOR_GFXCORE_CURRENT_LIMIT:
                    returnVal = new ProcessorSettingData(0, 13, 0, 500, 1);
                    break;
                case ProcessorDataType.PROCESSOR_MAX_NON_TURBO_RATIO:
                    returnVal = new ProcessorSettingData(8, 8, 1, 256, 1);
                    break;
                case ProcessorDataType.PROCESSOR_DIGITAL_THERMAL_SENSOR_AVAILABLE_BIT:
                    returnVal = new ProcessorSettingData(0, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_THERMAL_STATUS_LOG_BIT:
                    returnVal = new ProcessorSettingData(1, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_EXTERNAL_PROCHOT_LOG_BIT:
                    returnVal = new ProcessorSettingData(3, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_EXTERNAL_STATUS_BIT:
                    returnVal = new ProcessorSettingData(2, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_THERMAL_STATUS_BIT:
                    returnVal = new ProcessorSettingData(0, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_TDP_PROGRAMMABLE_BIT:
                    returnVal = new ProcessorSettingData(29, 1, true);
                    break;
                case ProcessorDataType.PROCESSOR_OVERCLOCKING_BINS:
                    returnVal = new ProcessorSettingData(17, 3, 0, 1000, 1);
                    break;
                default:
                    // Compare turns this plain Exception into false, and the other public methods
                    // turn it into KeyNotFoundException.
                    throw new System.Exception("Unknown ProcessorDataType requested");
            }

            return returnVal;
        }

        /// <summary>
        /// Looks the type up and reports whether all of its field bits are set in value. An unknown
        /// type gives false instead of an exception.
        /// </summary>
        public static bool Compare(ProcessorDataType dataType, ulong value)
        {
            bool ret = false;
            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                return false;
            }

            ret = _BitCompare(settingData.ProcessorDataOffset, settingData.ProcessorDataWidth, value);

            return ret;
        }

        /// <summary>
        /// Takes the dataType and gets the AndMask for the width and offset.
        /// </summary>
        /// <param name="dataType"></param>
        /// <returns></returns>
        public static UInt64 GetAndMaskForDataType(ProcessorDataType dataType)
        {
            UInt64 andMask = 0;

            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                // Any lookup failure is rethrown as KeyNotFoundException, so callers only need to
                // catch one exception type.
                throw new KeyNotFoundException("ProcessorDataType not valid");                
            }

            andMask = _GetAndMask(settingData.ProcessorDataOffset, settingData.ProcessorDataWidth);

            return andMask;
        }

        /// <summary>
        /// Gets the ORMASK 
        /// </summary>
        public static UInt64 GetOrMaskForDataType(ProcessorDataType dataType, UInt64 index)
        {
            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                throw new KeyNotFoundException("ProcessorDataType not found");
            }

            // The index is placed at the field's offset unchanged, so FOUR_CORE_MAX_RATIO (offset
            // 24) with index 36 gives 0x24000000.
            UInt64 orMask = _GetOrMask(settingData.ProcessorDataOffset, settingData.ProcessorDataWidth, index);

            return orMask;
        }

        public static UInt64 GetOrMaskForDataType(ProcessorDataType dataType, bool enable)
        {
            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                throw new KeyNotFoundException("ProcessorDataType not found");
            }

            // Every switch entry in the table has width 1, so this check turns away numeric fields
            // before the active-high getter is reached.
            if (settingData.ProcessorDataWidth != 1)
            {
                throw new InvalidOperationException("Processor Detection does not support BOOL values having a width greater than 1!");
            }

            UInt64 orMask;

            // The requested state is mapped through the active-high flag. TURBO_MODE_ENABLE
            // (offset 38, active low) gives 0 for enable and 0x4000000000 for disable, while
            // TURBO_MODE_AVAILABLE (offset 1, active high) gives 0x2 for enable.
            if (enable == true)
            {
                orMask = _GetOrMask(settingData.ProcessorDataOffset, settingData.ProcessorDataEnableActiveHigh);
            }
            else
            {
                orMask = _GetOrMask(settingData.ProcessorDataOffset, !settingData.ProcessorDataEnableActiveHigh);
            }

            return orMask;
        }

        public static float GetMaxValueFromOffset(ProcessorDataType dataType)
        {
            float maxValue = 0;
            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                throw new KeyNotFoundException("ProcessorDataType not valid");
            }

            // A switch type throws a plain Exception from this getter rather than
            // KeyNotFoundException, because the read happens outside the try block.
            maxValue = settingData.ProcessorDataMaxValue;

            return maxValue;
        }

        public static UInt64 GetTotalNumberOfValuesFromOffset(ProcessorDataType dataType)
        {
            UInt64 num = 0;

            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                throw new KeyNotFoundException("ProcessorDataType not valid");
            }

            // The count comes from the width alone, so it is 256 for a core ratio field and 2 for
            // a switch type.
            num = _GetTotalNoOfValues(settingData.ProcessorDataWidth);

            return num;
        }

        public static float GetNextValueFromOffset(ProcessorDataType dataType, UInt64 count)
        {
            float returnVal = 0;
            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                throw new KeyNotFoundException("ProcessorDataType not valid");
            }

            // count is the raw field value and the result is count times the step, so count 40 for
            // TURBO_MODE_POWER_MAX gives 5.0. A switch type throws a plain Exception from the min
            // getter.
            returnVal = _GetNextValue(count, settingData.ProcessorDataMinValue, settingData.ProcessorDataStepSize);

            return returnVal;
        }

        /// <summary>
        /// Masks the value, shifts it down by the field offset and scales it by the step, so
        /// AndMask should be the mask for the same type. With FOUR_CORE_MAX_RATIO (offset 24, step
        /// 1), AndMask 0xFF000000 and msrReadValue 0x23242526, the result is 0x23 = 35.
        /// </summary>
        public static float GetCurrentValue(UInt64 msrReadValue, ProcessorDataType dataType, UInt64 AndMask)
        {
            float returnVal = 0;
            UInt64 computedVal = 0;
            ProcessorSettingData settingData;
            try
            {
                settingData = _GetProcessorSettingData(dataType);
            }
            catch
            {
                throw new KeyNotFoundException("ProcessorDataType not valid");
            }

            computedVal = msrReadValue & AndMask;

            computedVal = computedVal >> settingData.ProcessorDataOffset;

            returnVal = computedVal * settingData.ProcessorDataStepSize;

            return returnVal;
        }

    }
}
