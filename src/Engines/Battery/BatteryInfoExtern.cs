/*
 * Reads the designed and full-charge capacity, current capacity, voltage, rate and cycle count of
 * the first present battery through SetupAPI and battery device I/O control requests, and fails
 * with an exception rather than returning partial values. GetBatteryInformation hands off to
 * ReadBatteryInformation, which enumerates battery interfaces, resolves the device path with
 * GetDeviceInterfacePath, opens it with CreateFile, and then sends three requests. The tag query
 * must come first, because the information and status queries both carry that tag. The private
 * wrappers turn a false or invalid native result into an exception built from the last Win32
 * error. Handles and unmanaged buffers live only as locals, and the finally block releases them.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using ZenbeTro.Models;

namespace ZenbeTro.Engines.Battery;

/// <summary>
/// Holds no fields, so calls share no state. Each call creates and releases its own device set,
/// handle and buffers.
/// </summary>
public static class BatteryInfoExtern {
    /// <summary>Any failure throws, so callers never take made-up values for a real reading.</summary>
    public static BatteryInformation GetBatteryInformation() {
        return ReadBatteryInformation();
    }

    /// <summary>
    /// Each native step depends on a value from the one before it: set, then interface data, then
    /// path, then handle, then tag, then the two queries. The steps cannot be reordered.
    /// </summary>
    internal static BatteryInformation ReadBatteryInformation() {
        // All six start at zero so the finally block can tell which were created before a failure
        // and release only those.
        var buffer = IntPtr.Zero;
        var outBuffer = IntPtr.Zero;
        var waitBuffer = IntPtr.Zero;
        var statusBuffer = IntPtr.Zero;
        var deviceInfoSet = IntPtr.Zero;
        var deviceHandle = IntPtr.Zero;

        try {
            // The flags combine to 2 | 16 = 18. This asks only for devices present now, listed as
            // interfaces of the battery class.
            deviceInfoSet = SetupDiGetClassDevs(
                Win32.GUID_DEVCLASS_BATTERY,
                Win32.DEVICE_GET_CLASS_FLAGS.DIGCF_PRESENT | Win32.DEVICE_GET_CLASS_FLAGS.DIGCF_DEVICEINTERFACE);
            if (deviceInfoSet == IntPtr.Zero || deviceInfoSet == new IntPtr(-1)) {
                var win32Error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"Failed to get battery device class. Error: {win32Error}");
            }

            var deviceInterfaceData = new Win32.SP_DEVICE_INTERFACE_DATA();
            // CbSize must hold the marshaled size of the struct itself. That is 4 + 16 + 4 + 8 =
            // 32 bytes in a 64-bit process, and 28 in a 32-bit one, where the pointer-sized
            // Reserved field shrinks to 4.
            deviceInterfaceData.CbSize = Marshal.SizeOf(deviceInterfaceData);
            // Index 0 is fixed, so only the first battery interface is read even when several
            // exist.
            if (!SetupDiEnumDeviceInterfaces(deviceInfoSet, Win32.GUID_DEVCLASS_BATTERY, 0, ref deviceInterfaceData)) {
                var win32Error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    $"No battery devices found or enumeration failed. Error: {win32Error}");
            }

            var deviceInterfacePath = GetDeviceInterfacePath(deviceInfoSet, ref deviceInterfaceData);
            // Read and write sharing lets other openers of the same battery device keep their
            // access while this handle is open.
            deviceHandle = CreateFile(
                deviceInterfacePath,
                FileAccess.ReadWrite,
                FileShare.ReadWrite,
                FileMode.Open,
                Win32.FILE_ATTRIBUTES.Normal);
            if (deviceHandle == IntPtr.Zero || deviceHandle == new IntPtr(-1)) {
                var win32Error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    $"Failed to open battery device '{deviceInterfacePath}'. Error: {win32Error}");
            }

            var queryInfo = new Win32.BATTERY_QUERY_INFORMATION();
            // The ref points at the BatteryTag field of the local struct. The tag therefore lands
            // inside queryInfo, which is reused below as the input of the information query.
            if (!DeviceIoControl(deviceHandle, Win32.IOCTL_BATTERY_QUERY_TAG, ref queryInfo.BatteryTag)) {
                var win32Error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"Failed to query battery tag. Error: {win32Error}");
            }

            // A zero tag is rejected here because the information and status requests both carry
            // it.
            if (queryInfo.BatteryTag == 0) {
                throw new InvalidOperationException("Battery tag is invalid (0)");
            }

            var batteryInfo = new Win32.BATTERY_INFORMATION();
            // BatteryInformation is the enum's first member, value 0, and selects the
            // BATTERY_INFORMATION layout read back below. AtRate stays 0.
            queryInfo.InformationLevel = Win32.BATTERY_QUERY_INFORMATION_LEVEL.BatteryInformation;

            // Sizes come from the marshaled layouts. The query is 12 bytes (three 4-byte fields),
            // and the result is 36 bytes (4 + 1 + 3 + 4 + six 4-byte ints).
            int queryInfoSize = Marshal.SizeOf(queryInfo);
            int outSize = Marshal.SizeOf(batteryInfo);
            // The structs are copied into unmanaged memory because this DeviceIoControl overload
            // takes raw pointers. fDeleteOld is false since the fresh buffers hold nothing to
            // free.
            buffer = Marshal.AllocHGlobal(queryInfoSize);
            Marshal.StructureToPtr(queryInfo, buffer, false);
            outBuffer = Marshal.AllocHGlobal(outSize);
            Marshal.StructureToPtr(batteryInfo, outBuffer, false);
            if (!DeviceIoControl(
                    deviceHandle,
                    Win32.IOCTL_BATTERY_QUERY_INFORMATION,
                    buffer,
                    queryInfoSize,
                    outBuffer,
                    outSize)) {
                var win32Error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"Failed to query battery information. Error: {win32Error}");
            }

            // The real result is read back from outBuffer. Until this point batteryInfo was only a
            // zeroed template used to size and fill the output buffer.
            batteryInfo = (Win32.BATTERY_INFORMATION)Marshal.PtrToStructure(outBuffer, typeof(Win32.BATTERY_INFORMATION));
            // Only the tag is set, so Timeout, PowerState and both capacity bounds stay zero. This
            // input is 20 bytes and the status output is 16.
            Win32.BATTERY_WAIT_STATUS waitStatus = new() {
                BatteryTag = queryInfo.BatteryTag
            };
            var batteryStatus = new Win32.BATTERY_STATUS();
            int waitStatusSize = Marshal.SizeOf(waitStatus);
            int statusSize = Marshal.SizeOf(batteryStatus);
            waitBuffer = Marshal.AllocHGlobal(waitStatusSize);
            Marshal.StructureToPtr(waitStatus, waitBuffer, false);
            statusBuffer = Marshal.AllocHGlobal(statusSize);
            Marshal.StructureToPtr(batteryStatus, statusBuffer, false);
            if (!DeviceIoControl(
                    deviceHandle,
                    Win32.IOCTL_BATTERY_QUERY_STATUS,
                    waitBuffer,
                    waitStatusSize,
                    statusBuffer,
                    statusSize)) {
                var win32Error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"Failed to query battery status. Error: {win32Error}");
            }

            batteryStatus = (Win32.BATTERY_STATUS)Marshal.PtrToStructure(statusBuffer, typeof(Win32.BATTERY_STATUS));
            // The two capacities and CycleCount come from the information query. Current capacity,
            // voltage and rate come from the status query.
            return new BatteryInformation {
                DesignedMaxCapacity = batteryInfo.DesignedCapacity,
                FullChargeCapacity = batteryInfo.FullChargedCapacity,
                CurrentCapacity = batteryStatus.Capacity,
                Voltage = batteryStatus.Voltage,
                DischargeRate = batteryStatus.Rate,
                CycleCount = batteryInfo.CycleCount,
            };
        } finally {
            // The outer catch swallows any cleanup failure, so an exception raised in the try
            // block, or its return value, is not replaced by one from cleanup.
            try {
                if (buffer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(buffer);
                }

                if (outBuffer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(outBuffer);
                }

                if (statusBuffer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(statusBuffer);
                }

                if (waitBuffer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(waitBuffer);
                }

                // Zero and -1 (the platform's invalid handle value) are the same values the open
                // steps reject, so a handle that was never opened is not closed. Each release has
                // its own try, so a failure closing the handle still lets the device set be
                // destroyed.
                if (deviceHandle != IntPtr.Zero && deviceHandle != new IntPtr(-1)) {
                    try {
                        Win32.CloseHandle(deviceHandle);
                    } catch {
                        // ignored
                    }
                }

                // This calls the import directly, so a false return is ignored here instead of
                // raised as the private wrapper would.
                if (deviceInfoSet != IntPtr.Zero && deviceInfoSet != new IntPtr(-1)) {
                    try {
                        Win32.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                    } catch {
                        // ignored
                    }
                }
            } catch {
                // ignored
            }
        }
    }

    /// <summary>
    /// For the tag query: sends a uint input and reads a single uint output. It only returns
    /// true, and any failure throws even when the last Win32 error is zero.
    /// </summary>
    private static bool DeviceIoControl(nint deviceHandle, uint controlCode, ref uint output) {
        // The input is a zero dummy of 4 bytes. The output size is also 4, matching the uint tag
        // written through the ref.
        uint input = 0;
        var result = Win32.DeviceIoControl(
            deviceHandle,
            controlCode,
            ref input,
            (uint)Marshal.SizeOf(input),
            ref output,
            (uint)Marshal.SizeOf(output),
            out _,
            IntPtr.Zero);
        if (result) {
            return true;
        }

        // A nonzero last error becomes a Win32Exception with that code. Zero still throws a plain
        // Exception, so the method never returns false.
        var win32Error = Marshal.GetLastWin32Error();
        if (win32Error != 0) {
            throw new Win32Exception(win32Error);
        }

        throw new Exception("DeviceIoControl call failed but Win32 didn't catch an error.");
    }

    /// <summary>
    /// This pointer overload serves the information and status queries. The caller allocates, fills
    /// and frees both buffers, and sizes are cast to uint. As with the tag overload, it returns
    /// true or throws, and the bytes-returned count is discarded.
    /// </summary>
    private static bool DeviceIoControl(nint deviceHandle, uint controlCode, nint input, int inputSize, nint output, int outputSize) {
        var result = Win32.DeviceIoControl(
            deviceHandle,
            controlCode,
            input,
            (uint)inputSize,
            output,
            (uint)outputSize,
            out _,
            IntPtr.Zero);
        if (result) {
            return true;
        }

        var win32Error = Marshal.GetLastWin32Error();
        if (win32Error != 0) {
            throw new Win32Exception(win32Error);
        }

        throw new Exception("DeviceIoControl call failed but Win32 didn't catch an error.");
    }

    /// <summary>
    /// Passes no enumerator string and no window handle. A result of zero or -1 throws: a
    /// Win32Exception when the last error is nonzero, otherwise a plain Exception.
    /// </summary>
    private static IntPtr SetupDiGetClassDevs(Guid guid, Win32.DEVICE_GET_CLASS_FLAGS flags) {
        var deviceInfoSet = Win32.SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, flags);
        if (deviceInfoSet == IntPtr.Zero || deviceInfoSet.ToInt64() == -1) {
            var win32Error = Marshal.GetLastWin32Error();
            if (win32Error != 0) {
                throw new Win32Exception(win32Error);
            }

            throw new Exception("SetupDiGetClassDevs call returned a bad handle.");
        }

        return deviceInfoSet;
    }

    /// <summary>
    /// Enumerates by the given GUID with no device-info filter (IntPtr.Zero). Returns true or
    /// throws.
    /// </summary>
    private static bool SetupDiEnumDeviceInterfaces(
        nint deviceInfoSet, Guid guid, int memberIndex, ref Win32.SP_DEVICE_INTERFACE_DATA deviceInterfaceData) {
        var result = Win32.SetupDiEnumDeviceInterfaces(
            deviceInfoSet,
            IntPtr.Zero,
            ref guid,
            (uint)memberIndex,
            ref deviceInterfaceData);
        if (result) {
            return true;
        }

        var win32Error = Marshal.GetLastWin32Error();
        // Zero is checked first so it never reaches the Win32Exception path. Code 259 gets its own
        // message about running out of batteries, and any other code becomes a Win32Exception.
        if (win32Error == 0) {
            throw new Exception(
                "SetupDiEnumDeviceInterfaces call failed but Win32 didn't catch an error.");
        }

        if (win32Error == 259) {
            throw new Exception("SetupDiEnumDeviceInterfaces ran out of batteries to enumerate.");
        }

        throw new Win32Exception(win32Error);
    }

    /// <summary>
    /// Follows the same contract as the other wrappers: true on success, otherwise an exception
    /// from the last error, or a plain Exception when that error is zero.
    /// </summary>
    private static bool SetupDiDestroyDeviceInfoList(nint deviceInfoSet) {
        var result = Win32.SetupDiDestroyDeviceInfoList(deviceInfoSet);
        if (result) {
            return true;
        }

        var win32Error = Marshal.GetLastWin32Error();
        if (win32Error != 0) {
            throw new Win32Exception(win32Error);
        }

        throw new Exception("SetupDiDestroyDeviceInfoList call failed but Win32 didn't catch an error.");
    }

    /// <summary>
    /// Retrieves the device interface path for a battery device.
    /// </summary>
    /// <param name="deviceInfoSet">Handle to the device info set.</param>
    /// <param name="deviceInterfaceData">Device interface data structure.</param>
    /// <returns>The device interface path string.</returns>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static string GetDeviceInterfacePath(
        nint deviceInfoSet, ref Win32.SP_DEVICE_INTERFACE_DATA deviceInterfaceData) {
        // First call: discover the required output buffer size.
        var sizeProbeSucceeded = Win32.SetupDiGetDeviceInterfaceDetail(
            deviceInfoSet,
            ref deviceInterfaceData,
            IntPtr.Zero,
            0,
            out var requiredSize,
            IntPtr.Zero);
        // The error is read right after the probe, before another call can overwrite it. The probe
        // is expected to fail with ERROR_INSUFFICIENT_BUFFER (122). Success, or any other error,
        // means no usable size and throws with the code and the ok flag.
        var probeError = Marshal.GetLastWin32Error();
        if (sizeProbeSucceeded || probeError != Win32.ERROR_INSUFFICIENT_BUFFER) {
            throw new Win32Exception(
                probeError,
                $"SetupDiGetDeviceInterfaceDetailW size probe failed (ok={sizeProbeSucceeded}).");
        }

        // The lower bound fits a 4-byte cbSize followed by at least one UTF-16 terminator; the
        // upper bound guards against corrupted sizes.
        if (requiredSize is < BatteryDeviceInterfaceDetail.MinBufferBytes or > BatteryDeviceInterfaceDetail.MaxBufferBytes) {
            throw new InvalidOperationException(
                $"SetupDiGetDeviceInterfaceDetailW reported an unusable size: {requiredSize}");
        }

        // CbSizeFor receives whether pointers are 8 bytes wide. The result is written at the start
        // of the buffer, where the native call reads the detail structure's declared size.
        var cbSize = BatteryDeviceInterfaceDetail.CbSizeFor(nint.Size == 8);
        // The buffer is exactly requiredSize bytes, so the size passed to the second call matches
        // what the probe reported.
        var detailBuffer = new byte[requiredSize];
        BitConverter.TryWriteBytes(detailBuffer.AsSpan(), cbSize);

        // Pinning stops the GC from moving the array while native code writes into it. The Free in
        // the finally block releases the pin even when the call fails.
        var pinned = GCHandle.Alloc(detailBuffer, GCHandleType.Pinned);
        try {
            var ok = Win32.SetupDiGetDeviceInterfaceDetail(
                deviceInfoSet,
                ref deviceInterfaceData,
                pinned.AddrOfPinnedObject(),
                requiredSize,
                out _,
                IntPtr.Zero);
            // The error is captured before the ok check and before the pin is freed, so it
            // reflects this call.
            var win32Error = Marshal.GetLastWin32Error();
            if (!ok) {
                throw new Win32Exception(win32Error, "SetupDiGetDeviceInterfaceDetailW failed.");
            }
        } finally {
            pinned.Free();
        }

        // The path is parsed from the same array after unpinning, using the cbSize written into
        // it. A false result throws the message below.
        if (BatteryDeviceInterfaceDetail.TryReadDevicePath(detailBuffer, cbSize, out var path)) {
            return path;
        }

        throw new InvalidOperationException(
            "SetupDiGetDeviceInterfaceDetailW returned a missing, empty, or unterminated device path.");
    }

    /// <summary>
    /// Returns a valid handle or throws, and the caller owns the handle. ReadBatteryInformation
    /// closes it in its finally block. Security attributes and the template handle are passed as
    /// zero.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    private static IntPtr CreateFile(
        string filename,
        FileAccess access,
        FileShare shareMode,
        FileMode creation,
        Win32.FILE_ATTRIBUTES flags) {
        // Zero and -1 are both treated as failure, the same two values the caller checks again.
        var handle = Win32.CreateFile(filename, access, shareMode, IntPtr.Zero, creation, flags, IntPtr.Zero);
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) {
            var win32Error = Marshal.GetLastWin32Error();
            if (win32Error != 0) {
                throw new Win32Exception(win32Error);
            }

            throw new Exception("CreateFile call failed but Win32 didn't catch an error.");
        }

        return handle;
    }

    /// <summary>
    /// Holds the P/Invoke declarations, constants and struct layouts. Every import sets
    /// SetLastError = true, which is what lets the wrappers' Marshal.GetLastWin32Error calls read
    /// the code of the failing native call.
    /// </summary>
    internal static class Win32 {
        /// <summary>
        /// This and the next two codes are sent by ReadBatteryInformation in the order tag,
        /// information, status. The values are passed unchanged as the control code.
        /// </summary>
        internal const uint IOCTL_BATTERY_QUERY_TAG = 2703424U;

        internal const uint IOCTL_BATTERY_QUERY_INFORMATION = 2703428U;

        internal const uint IOCTL_BATTERY_QUERY_STATUS = 2703436U;

        /// <summary>
        /// Returned by an interface-detail query when the caller's buffer is too
        /// small; for the PROBE call it is the expected, healthy outcome.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// This GUID is passed both to SetupDiGetClassDevs and to SetupDiEnumDeviceInterfaces, so
        /// the enumeration matches the set's own filter.
        /// </summary>
        internal static readonly Guid GUID_DEVCLASS_BATTERY = new(
            0x72631E54,
            0x78A4,
            0x11D0,
            0xBC,
            0xF7,
            0x00,
            0xAA,
            0x00,
            0xB7,
            0xB3,
            0x2A);

        /// <summary>
        /// CharSet.Auto chooses the string form, and the LPTStr enumerator follows it. The only
        /// caller here passes null.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(
            ref Guid guid,
            [MarshalAs(UnmanagedType.LPTStr)] string? enumerator,
            IntPtr hwnd,
            DEVICE_GET_CLASS_FLAGS flags);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr hdevInfo,
            IntPtr devInfo,
            ref Guid guid,
            uint memberIndex,
            ref SP_DEVICE_INTERFACE_DATA devInterfaceData);

        /// <summary>
        /// The entry point is fixed to the wide form with Unicode marshaling, so the returned path
        /// is UTF-16 text, as the size bounds and path parse expect.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr hdevInfo,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData,
            uint deviceInterfaceDetailDataSize,
            out uint requiredSize,
            IntPtr deviceInfoData);

        /// <summary>CreateFile function</summary>
        /// <see href="http://msdn.microsoft.com/library/default.asp?url=/library/en-us/fileio/fs/createfile.asp" />
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        internal static extern IntPtr CreateFile(
            string filename,
            [MarshalAs(UnmanagedType.U4)] FileAccess desiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare shareMode,
            IntPtr securityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition,
            [MarshalAs(UnmanagedType.U4)] FILE_ATTRIBUTES flags,
            IntPtr template);

        /// <summary>
        /// Only the pointers cross the boundary. The data sits in unmanaged buffers the caller
        /// allocated. A zero overlapped pointer makes this a plain synchronous call on a handle
        /// opened without the Overlapped flag.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        internal static extern bool DeviceIoControl(
            nint handle,
            uint controlCode,
            [In] IntPtr inBuffer,
            uint inBufferSize,
            [Out] IntPtr outBuffer,
            uint outBufferSize,
            out uint bytesReturned,
            IntPtr overlapped);

        /// <summary>
        /// Each ref passes the address of a single 4-byte value. This form is used only for the tag
        /// query.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        internal static extern bool DeviceIoControl(
            nint handle,
            uint controlCode,
            ref uint inBuffer,
            uint inBufferSize,
            ref uint outBuffer,
            uint outBufferSize,
            out uint bytesReturned,
            IntPtr overlapped);

        /// <summary>
        /// The sequential layout is 36 bytes. Technology, the 3 Reserved bytes and the 4 Chemistry
        /// bytes add up to 8, which puts DesignedCapacity at offset 12. SizeConst fixes the array
        /// lengths.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct BATTERY_INFORMATION {
            public int Capabilities;

            public byte Technology;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] Reserved;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Chemistry;

            public int DesignedCapacity;

            public int FullChargedCapacity;

            public int DefaultAlert1;

            public int DefaultAlert2;

            public int CriticalBias;

            public int CycleCount;
        }

        /// <summary>
        /// The layout is 12 bytes: tag at offset 0, information level at 4, AtRate at 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct BATTERY_QUERY_INFORMATION {
            public uint BatteryTag;

            public BATTERY_QUERY_INFORMATION_LEVEL InformationLevel;

            public int AtRate;
        }

        /// <summary>
        /// Members take the values 0 through 7 in declaration order, so reordering them changes the
        /// value sent in InformationLevel.
        /// </summary>
        internal enum BATTERY_QUERY_INFORMATION_LEVEL {
            BatteryInformation,
            BatteryGranularityInformation,
            BatteryTemperature,
            BatteryEstimatedTime,
            BatteryDeviceName,
            BatteryManufactureDate,
            BatteryManufactureName,
            BatteryUniqueID,
        }

        /// <summary>
        /// Four 4-byte fields make 16 bytes. Rate is the only signed field, so a negative value
        /// carries through to DischargeRate.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct BATTERY_STATUS {
            public POWER_STATE PowerState;

            public uint Capacity;

            public uint Voltage;

            public int Rate;
        }

        /// <summary>
        /// Five 4-byte fields make 20 bytes. The reader sets only BatteryTag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct BATTERY_WAIT_STATUS {
            public uint BatteryTag;

            public uint Timeout;

            public POWER_STATE PowerState;

            public uint LowCapacity;

            public uint HighCapacity;
        }

        /// <summary>
        /// Flags combine bitwise. The reader passes PRESENT | DEVICEINTERFACE = 2 | 16 = 18.
        /// </summary>
        [Flags]
        internal enum DEVICE_GET_CLASS_FLAGS : uint {
            DIGCF_DEFAULT = 1,
            DIGCF_PRESENT = 2,
            DIGCF_ALLCLASSES = 4,
            DIGCF_PROFILE = 8,
            DIGCF_DEVICEINTERFACE = 16,
        }

        /// <summary>
        /// The uint base is required because Write_Through, 0x80000000, does not fit a signed int.
        /// Of these flags, only Normal (128) is passed in this code.
        /// </summary>
        [Flags]
        internal enum FILE_ATTRIBUTES : uint {
            Readonly = 1,
            Hidden = 2,
            System = 4,
            Directory = 16,
            Archive = 32,
            Device = 64,
            Normal = 128,
            Temporary = 256,
            SparseFile = 512,
            ReparsePoint = 1024,
            Compressed = 2048,
            Offline = 4096,
            NotContentIndexed = 8192,
            Encrypted = 16384,
            Write_Through = 0x80000000,
            Overlapped = 1073741824,
            NoBuffering = 536870912,
            RandomAccess = 268435456,
            SequentialScan = 134217728,
            DeleteOnClose = 67108864,
            BackupSemantics = 33554432,
            PosixSemantics = 16777216,
            OpenReparsePoint = 2097152,
            OpenNoRecall = 1048576,
            FirstPipeInstance = 524288,
        }

        /// <summary>
        /// LHND evaluates to 2 | 64 = 66 and LPTR to 0 | 64 = 64. NONZEROLHND and NONZEROLPTR equal
        /// plain MOVEABLE (2) and FIXED (0).
        /// </summary>
        [Flags]
        internal enum LOCAL_MEMORY_FLAGS {
            LMEM_FIXED = 0,
            LMEM_MOVEABLE = 2,
            LMEM_NOCOMPACT = 16,
            LMEM_NODISCARD = 32,
            LMEM_ZEROINIT = 64,
            LMEM_MODIFY = 128,
            LMEM_DISCARDABLE = 3840,
            LMEM_VALID_FLAGS = 3954,
            LMEM_INVALID_HANDLE = 32768,
            LHND = LMEM_MOVEABLE | LMEM_ZEROINIT,
            LPTR = LMEM_FIXED | LMEM_ZEROINIT,
            NONZEROLHND = LMEM_MOVEABLE,
            NONZEROLPTR = LMEM_FIXED,
        }

        /// <summary>
        /// Bits combine, so a status of 5 reads as online and charging (1 | 4).
        /// </summary>
        [Flags]
        internal enum POWER_STATE : uint {
            BATTERY_POWER_ONLINE = 1U,
            BATTERY_DISCHARGING = 2U,
            BATTERY_CHARGING = 4U,
            BATTERY_CRITICAL = 8U,
        }

        /// <summary>
        /// Marshaled size is 32 bytes in a 64-bit process and 28 in a 32-bit one, because Reserved
        /// is pointer-sized. That size goes into CbSize before enumeration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA {
            public int CbSize;

            public Guid InterfaceClassGuid;

            public int Flags;

            public UIntPtr Reserved;
        }
    }
}
