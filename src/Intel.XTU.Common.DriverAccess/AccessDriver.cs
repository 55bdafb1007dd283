using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Intel.XTU.Common.DriverAccess
{
    /// <summary>
    /// Opens a kernel driver's device and issues IOCTLs to it through kernel32.
    /// </summary>
    public class AccessDriver : IAccessDriver
    {
        #region "Constants and Variables"

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// The device path, e.g. \\.\ICTDev.
        /// </summary>
        private readonly string devicePath;

        /// <summary>
        /// The open device, or INVALID_HANDLE_VALUE when it could not be opened.
        /// </summary>
        private readonly IntPtr device;
        #endregion

        /// <summary>
        /// Initializes a new instance of the AccessDriver class and opens the device.
        /// </summary>
        /// <param name="devicePath">The device path, e.g. \\.\ICTDev.</param>
        public AccessDriver(string devicePath)
        {
            this.devicePath = devicePath;
            // Share mode 0 opens the device exclusively. If the open fails, device is
            // INVALID_HANDLE_VALUE and CanAccess is false.
            this.device = CreateFile(devicePath, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        }

        /// <summary>
        /// Closes the device when the instance is collected.
        /// </summary>
        ~AccessDriver()
        {
            // The handle is only closed if the open succeeded.
            if (this.device != IntPtr.Zero && this.device != INVALID_HANDLE_VALUE)
            {
                CloseHandle(this.device);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the driver's device is open for access.
        /// </summary>
        public bool CanAccess
        {
            get { return this.device != INVALID_HANDLE_VALUE; }
        }

        /// <summary>
        /// Issues an IOCTL that takes no input and returns a 32-bit value.
        /// </summary>
        /// <param name="ioControlCode">The IOCTL to issue.</param>
        /// <param name="output">The value the driver returned.</param>
        /// <exception cref="DriverAccessException">The driver could not be reached or refused the IOCTL.</exception>
        public void DeviceIoControl(uint ioControlCode, out uint output)
        {
            IntPtr outBuffer = Marshal.AllocHGlobal(sizeof(uint));
            try
            {
                this.Issue(ioControlCode, IntPtr.Zero, 0, outBuffer, sizeof(uint));
                // The 32 bits are reinterpreted as unsigned, so 0xFFFFFFFF from the driver comes
                // back as uint.MaxValue.
                output = (uint)Marshal.ReadInt32(outBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        /// <summary>
        /// Issues an IOCTL with an input structure and reads back an output structure.
        /// </summary>
        /// <typeparam name="TIn">Type of the input buffer.</typeparam>
        /// <typeparam name="TOut">Type of the output buffer.</typeparam>
        /// <param name="ioControlCode">The IOCTL to issue.</param>
        /// <param name="input">The input passed to the driver.</param>
        /// <param name="output">The output the driver returned.</param>
        /// <exception cref="DriverAccessException">The driver could not be reached or refused the IOCTL.</exception>
        public void DeviceIoControl<TIn, TOut>(uint ioControlCode, TIn input, out TOut output)
        {
            int inSize = Marshal.SizeOf(typeof(TIn));
            int outSize = Marshal.SizeOf(typeof(TOut));
            IntPtr inBuffer = Marshal.AllocHGlobal(inSize);
            IntPtr outBuffer = Marshal.AllocHGlobal(outSize);
            try
            {
                // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
                // free.
                Marshal.StructureToPtr(input, inBuffer, false);
                this.Issue(ioControlCode, inBuffer, inSize, outBuffer, outSize);
                output = (TOut)Marshal.PtrToStructure(outBuffer, typeof(TOut));
            }
            finally
            {
                Marshal.FreeHGlobal(inBuffer);
                Marshal.FreeHGlobal(outBuffer);
            }
        }

        /// <summary>
        /// Sends the IOCTL to the device.
        /// </summary>
        /// <exception cref="DriverAccessException">The device is not open or the IOCTL failed.</exception>
        private void Issue(uint ioControlCode, IntPtr inBuffer, int inSize, IntPtr outBuffer, int outSize)
        {
            if (!this.CanAccess)
            {
                throw new DriverAccessException(string.Format("The device {0} is not open.", this.devicePath));
            }

            int bytesReturned;
            bool succeeded = NativeDeviceIoControl(this.device, ioControlCode, inBuffer, inSize, outBuffer, outSize, out bytesReturned, IntPtr.Zero);
            // Read straight after the call, before any other call can overwrite the last error.
            int lastError = Marshal.GetLastWin32Error();
            // Keeps the finalizer from closing the handle while the native call still uses it.
            GC.KeepAlive(this);
            if (!succeeded)
            {
                throw new DriverAccessException(
                    string.Format("IOCTL 0x{0:X} to {1} failed.", ioControlCode, this.devicePath),
                    new Win32Exception(lastError));
            }
        }

        #region "Native Methods"

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeDeviceIoControl(IntPtr device, uint ioControlCode, IntPtr inBuffer, int inBufferSize,
            IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);
        #endregion
    }
}
