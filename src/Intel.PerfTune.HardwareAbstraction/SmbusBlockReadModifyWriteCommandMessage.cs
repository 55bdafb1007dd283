/*
 * Performs an SMBus block read-modify-write at a device address with the command fixed at 0. The
 * caller supplies a jagged byte array. VerifyArray splits its rows into index, AND mask and OR
 * mask arrays, and those three arrays are what the driver receives. The row positions come from
 * application settings. VerifyArray requires the row count to equal a configured dimension and
 * rows 0 to 2 to share one length, and it throws otherwise. Processing reports only success or
 * failure: the callback gets a boxed bool, plus the error kind and any exception.
 */
using System;
using Intel.Utilities;
using Intel.PerfTune.CommonDefs;
using Intel.PerfTune.Contracts;
using Intel.PerfTune.DriverWrappers;

namespace Intel.PerfTune.HardwareAbstraction
{
    public class SmbusBlockReadModifyWriteCommandMessage : BaseSmbusCommandMessage, IHardwareCommandMessage, IHardwareCommandProcessor
    {
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="smbusAddress">smbus Device Address</param>
        /// <param name="smbusBlockReadModifyWriteArray">multi dimensional Array to test different Settings</param>
        /// <param name="cmdResponse">Response Callback</param>
        /// <param name="exceptionContext">Context Handler</param>
        public SmbusBlockReadModifyWriteCommandMessage(byte smbusAddress, byte[][] smbusBlockReadModifyWriteArray, 
            HardwareCommandResponse cmdResponse, object exceptionContext)
            : base(smbusAddress, 0, cmdResponse, exceptionContext)
        {
            // A null array is rejected here, before VerifyArray would dereference it.
            if (smbusBlockReadModifyWriteArray != null)
            {
                m_SmbusBlockReadModifyWriteArray = smbusBlockReadModifyWriteArray;
            }
            else
            {
                throw new Exception("The multi dimensional byte array is null, input appropriate values");
            }
            // VerifyArray has to run before the readiness check, because it is what sets
            // m_SmbusBlockReadModifyWriteArrayInitialized.
            VerifyArray(ref m_SmbusBlockReadModifyWriteArray);
            _CheckAndSetMemberInitialization();
        }

        /// <summary>
        /// Set only by a successful VerifyArray and never cleared.
        /// </summary>
        protected bool m_SmbusBlockReadModifyWriteArrayInitialized = false;
        protected byte[][] m_SmbusBlockReadModifyWriteArray = null;

        /// <summary>
        /// Three parallel arrays of equal length after VerifyArray; element i of each forms one
        /// index, AND mask and OR mask triple for the driver.
        /// </summary>
        protected byte[] m_SmbusIndexArray = null;
        protected byte[] m_SmbusAndMaskArray = null;
        protected byte[] m_SmbusOrMaskArray = null;
        
        /// <summary>
        /// Processor
        /// </summary>
        void IHardwareCommandProcessor.ProcessHardwareCommand()
        {
            ErrorTypes retErr = 0;

            IComparable retVal = null;
            Exception retException = null;
            try
            {
                if (m_DeviceReady)
                {
                    //Perform the Read, Modify and Write
                    try
                    {
                        // The three arrays go to the driver together. This message receives no
                        // read value back and returns none.
                        m_Smbus.BlockReadModifyWrite(m_SmbusAddress.Value, m_SmbusCommand.Value, m_SmbusIndexArray,
                            m_SmbusAndMaskArray, m_SmbusOrMaskArray);

                    }
                    catch (Exception e)
                    {
                        retErr = ErrorTypes.HardwareBadIo;
                        retException = new HardwareException("Unable to perform the requested operation - Block Read Modify Write", e);
                    }
                }
                else
                {
                    retErr = ErrorTypes.HardwareBadParam;
                    retException = new HardwareException("SMBus device not ready for Block Read Modiy Write");
                }
            }
            catch (Exception e)
            {
                retErr = ErrorTypes.HardwareSoftware;
                retException = new HardwareException("Unexpected error in SMBus Word Read Modiy Write", e);
            }

            // The callback gets a boxed bool instead of read data; it is true when retErr equals
            // ErrorTypes.Success.
            retVal = (IComparable)(retErr == ErrorTypes.Success);
            //trigger handler method
            HardwareCommandProcessor.RespondWithContextSwitch(m_ResponseMethod, this, m_MessageId.Value, retErr, retVal,
                                                              retException);
        }

        /// <summary>
        /// Verifies the multi dimensional array
        /// </summary>
        /// <param name="m_SmbusBlockReadModifyWriteMultiArray"></param>
        private void VerifyArray(ref byte[][] m_SmbusBlockReadModifyWriteMultiArray)
        {
            //Verify if the overall array is of the right dimension
            if (m_SmbusBlockReadModifyWriteMultiArray.GetLength(0) == Properties.Settings.Default.BlockReadModifyWriteMultiArrayDimension)
            {
                // Reaching here means the row count equals the configured dimension. Rows 0 to 2
                // are indexed directly, so fewer rows throw IndexOutOfRangeException and a null
                // row throws NullReferenceException.
                int innerArrayLength = m_SmbusBlockReadModifyWriteMultiArray[0].Length;
                //Confirm each row has the same number of elements
                if (innerArrayLength.Equals(m_SmbusBlockReadModifyWriteMultiArray[1].Length))
                {
                        // Together with the check above, this requires rows 0, 1 and 2 to have the
                        // same length; rows after index 2 are not checked. Example: suppose the
                        // configured row positions are 0, 1 and 2. Then
                        // {{1,2},{0xF0,0x0F},{0x01,0x02}} passes and gives index {1,2}, AND
                        // {0xF0,0x0F} and OR {0x01,0x02}.
                        if (m_SmbusBlockReadModifyWriteMultiArray[1].Length.Equals(
                            m_SmbusBlockReadModifyWriteMultiArray[2].Length))
                        {
                            m_SmbusIndexArray =
                            new byte[m_SmbusBlockReadModifyWriteMultiArray[0].Length];
                            m_SmbusAndMaskArray =
                                new byte[m_SmbusBlockReadModifyWriteMultiArray[0].Length];
                            m_SmbusOrMaskArray =
                                new byte[m_SmbusBlockReadModifyWriteMultiArray[0].Length];

                            // Each output array is filled from the row whose position comes from
                            // application settings, so those settings decide which row is the
                            // index row and which rows are the masks. Each of those rows must be
                            // at least as long as row 0.
                            for (int i = 0; i < m_SmbusBlockReadModifyWriteMultiArray[0].Length; i++)
                            {
                                m_SmbusIndexArray[i] =
                                    m_SmbusBlockReadModifyWriteMultiArray[
                                        Properties.Settings.Default.BlockReadModifyWriteIndexArrayIndex][i];
                                m_SmbusAndMaskArray[i] =
                                    m_SmbusBlockReadModifyWriteMultiArray[Properties.Settings.Default.BlockReadModifyWriteAndMaskArrayIndex][i];
                                m_SmbusOrMaskArray[i] =
                                    m_SmbusBlockReadModifyWriteMultiArray[Properties.Settings.Default.BlockReadModifyWriteOrMaskArrayIndex][i];
                            }
                            // Sets the flag that the readiness override checks; the return skips
                            // the throws below.
                            m_SmbusBlockReadModifyWriteArrayInitialized = true;
                            return;
                        }
                }
                // Reached when either length comparison fails.
                throw new Exception("Each Row of the array must be of the same length, please re-enter the values");
            }
            // Reached when the row count differs from the configured dimension.
            throw new Exception("The Array must have a maximum of 3 Rows Only");
        }

        /// <summary>
        /// Adds the verified-array flag to the base requirements. Like the base check, it never
        /// clears readiness.
        /// </summary>
        protected override bool _CheckAndSetMemberInitialization()
        {
            if (m_SmbusAddress != null && m_SmbusCommand != null && m_ResponseMethod != null &&
                m_MessageId != null && m_SmbusBlockReadModifyWriteArrayInitialized)
            {
                m_DeviceReady = true;
            }
            return m_DeviceReady;
        }
        #region Properties
        public override byte SmbusCommand
        {
            set
            {
                // The given value is ignored, so the command stays 0.
                m_SmbusCommand = 0;
            }
        }
        public byte[][] SmbusBlockReadModifyWriteArray
        {
            get { return m_SmbusBlockReadModifyWriteArray; }
            set
            {
                m_SmbusBlockReadModifyWriteArray = value;
                // Replacing the whole array splits it again into the three arrays, overwriting any
                // that were set through the individual properties. The field is assigned before
                // verification, so an invalid array throws after it has been stored.
                VerifyArray(ref m_SmbusBlockReadModifyWriteArray);
                _CheckAndSetMemberInitialization();
            }
        }

        public byte[] SmbusIndexArray
        {
            get { return m_SmbusIndexArray; }
            set
            {
                // Setting one array directly skips VerifyArray, so its length is not checked
                // against the other two.
                m_SmbusIndexArray = value;
                _CheckAndSetMemberInitialization();
            }
        }
        public byte[] SmbusAndMaskArray
        {
            get { return m_SmbusAndMaskArray; }
            set
            {
                m_SmbusAndMaskArray = value;
                _CheckAndSetMemberInitialization();
            }
        }
        public byte[] SmbusOrMaskArray
        {
            get { return m_SmbusOrMaskArray; }
            set
            {
                m_SmbusOrMaskArray = value;
                _CheckAndSetMemberInitialization();
            }
        }
        #endregion Properties
    }
}
