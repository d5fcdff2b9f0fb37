/*
 * Loads a native library from the folder that holds this assembly and calls its exports through
 * delegates. It uses LoadLibrary and GetProcAddress when the directory separator is a backslash,
 * and dlopen and dlsym otherwise. Each public wrapper asks Function<T> for the export whose name
 * matches its own member name, then calls the delegate it gets back with the wrapper's own
 * arguments. The handle and the delegate cache are shared state, guarded by a lock on the cache
 * dictionary. The constructor opens the library first; Dispose clears the cache and closes the
 * handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AlgoPluginBSX3x
{
    /// <summary>
    /// Loads the BSX library at run time from the plug-in's folder and calls its entry points.
    /// Each method calls the entry point that has the method's own name.
    /// </summary>
    public unsafe class UnmanagedLibrary : IDisposable
    {
        #region Native Loader
        /// <summary>
        /// dlopen flag: resolve all symbols when the library is loaded
        /// </summary>
        private const int RTLD_NOW = 2;

        /// <summary>
        /// Windows uses kernel32; every other platform (Mono on Linux) uses libdl
        /// </summary>
        private static readonly bool _isWindows = Path.DirectorySeparatorChar == '\\';

        /// <summary>
        /// A failed load returns zero, which the constructor turns into DllNotFoundException.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Export names are narrow strings. ExactSpelling stops the marshaller from also trying A-
        /// or W-suffixed names.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// P/Invoke binds an import only on its first call, so libdl.so.2 is never needed on
        /// Windows, where _isWindows routes around these methods. The same holds for kernel32 on
        /// other platforms.
        /// </summary>
        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern IntPtr DlOpen(string fileName, int flags);

        [DllImport("libdl.so.2", EntryPoint = "dlsym")]
        private static extern IntPtr DlSym(IntPtr handle, string name);

        [DllImport("libdl.so.2", EntryPoint = "dlclose")]
        private static extern int DlClose(IntPtr handle);

        /// <summary>
        /// With RTLD_NOW, a library that has unresolved symbols fails here, at load, rather than on
        /// a later call.
        /// </summary>
        private static IntPtr OpenLibrary(string path)
        {
            return _isWindows ? LoadLibrary(path) : DlOpen(path, RTLD_NOW);
        }

        /// <summary>
        /// Returns zero when the library has no export of that name; Function&lt;T&gt; turns that
        /// into EntryPointNotFoundException.
        /// </summary>
        private static IntPtr FindEntryPoint(IntPtr handle, string name)
        {
            return _isWindows ? GetProcAddress(handle, name) : DlSym(handle, name);
        }

        /// <summary>
        /// The results of FreeLibrary and dlclose are ignored.
        /// </summary>
        private static void CloseLibrary(IntPtr handle)
        {
            if (_isWindows)
            {
                FreeLibrary(handle);
            }
            else
            {
                DlClose(handle);
            }
        }
        #endregion

        #region Entry Point Signatures
        /// <summary>
        /// One delegate per native signature; every pointer argument is passed as void*
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void NoArgument();

        /// <summary>
        /// Serves every getter and every pointer setter. The pointee type is erased to void*, so
        /// only the wrapper's parameter type ensures the right struct is passed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PointerArgument(void* data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TwoPointerArguments(void* first, void* second);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ByteArgument(byte value);

        /// <summary>
        /// Same width as UInt16Argument; the two are kept apart so each wrapper passes its value
        /// with the signedness it declares.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ShortArgument(short value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UInt16Argument(UInt16 value);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TwoIntArguments(int first, int second);

        /// <summary>
        /// Passes the matrix struct by value, marshalled according to its declared layout, rather
        /// than by address.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SicMatrixArgument(BsxDataStructures.SicMatrix matrix);
        #endregion

        #region Private Members
        /// <summary>
        /// Handle of the loaded library; zero once disposed
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// Delegates already resolved, by entry point name
        /// </summary>
        private readonly Dictionary<string, Delegate> _entryPoints = new Dictionary<string, Delegate>();

        /// <summary>
        /// Resolves the entry point named after the calling method, once
        /// </summary>
        private T Function<T>([CallerMemberName] string name = null) where T : class
        {
            // The same lock is taken by Dispose, so the handle check, the lookup and the cache
            // insert cannot interleave with closing the library.
            lock (_entryPoints)
            {
                Delegate function;
                // The cache key is the member name alone, so a name must always be requested with
                // the same T. Here each wrapper uses one fixed delegate type.
                if (!_entryPoints.TryGetValue(name, out function))
                {
                    // The handle is checked only on a cache miss. Dispose clears the cache, so
                    // after disposal every name misses and reaches this check.
                    if (_handle == IntPtr.Zero)
                    {
                        throw new ObjectDisposedException(GetType().Name);
                    }

                    IntPtr address = FindEntryPoint(_handle, name);
                    if (address == IntPtr.Zero)
                    {
                        throw new EntryPointNotFoundException(name);
                    }

                    // Builds a delegate of type T over the native address. Its calling convention
                    // comes from the Cdecl attribute on T.
                    function = Marshal.GetDelegateForFunctionPointer(address, typeof(T));
                    _entryPoints.Add(name, function);
                }

                // Returns the cached delegate cast to T; the cast holds as long as each name is
                // always requested with the same T.
                return function as T;
            }
        }
        #endregion

        #region Constructor and Dispose
        /// <summary>
        /// Loads the library from the folder of the plug-in assembly
        /// </summary>
        /// <param name="libraryName">library file name</param>
        public UnmanagedLibrary(string libraryName)
        {
            // Assembly.Location gives the full path of the assembly, so a libraryName of "bsx.dll"
            // with the assembly in dir/plugins resolves to dir/plugins/bsx.dll, regardless of the
            // working directory.
            string path = Path.Combine(Path.GetDirectoryName(typeof(UnmanagedLibrary).Assembly.Location), libraryName);
            _handle = OpenLibrary(path);
            if (_handle == IntPtr.Zero)
            {
                // The message carries the full path that was tried.
                throw new DllNotFoundException("Unable to load " + path);
            }
        }

        /// <summary>
        /// Frees the library; any later call throws ObjectDisposedException
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once: later calls find the handle already zero and
            // do nothing.
            lock (_entryPoints)
            {
                if (_handle != IntPtr.Zero)
                {
                    // The cache is cleared before the library is closed, so no cached delegate
                    // into unloaded code is left to reuse.
                    _entryPoints.Clear();
                    CloseLibrary(_handle);
                    _handle = IntPtr.Zero;
                }
            }
        }
        #endregion

        #region Library Control
        // Initialisation, version, use-case and working mode, one step of samples, resets
        public void BsxInit(BsxDataStructures.InitParam* initParam) { Function<PointerArgument>()(initParam); }
        /// <summary>
        /// Function&lt;T&gt; receives the caller's member name, so renaming a wrapper changes the
        /// export it binds to; a name with no export throws EntryPointNotFoundException on first
        /// use.
        /// </summary>
        public void GetBsxVersion(BsxDataStructures.LibraryVersion* version) { Function<PointerArgument>()(version); }
        public void SetBsxUsecaseConfig(byte* usecaseConfig) { Function<PointerArgument>()(usecaseConfig); }
        public void SetBsxWorkingMode(BsxDataStructures.WorkingModes* workingMode) { Function<PointerArgument>()(workingMode); }
        /// <summary>
        /// Each pointer must point to memory laid out as the named struct and must stay fixed until
        /// the call returns; the native code reads or writes through it.
        /// </summary>
        public void DoStep(BsxDataStructures.LibraryInput* input) { Function<PointerArgument>()(input); }
        /// <summary>
        /// Resets take no argument and return nothing, so a failure inside the library is not
        /// reported here.
        /// </summary>
        public void ResetBsx() { Function<NoArgument>()(); }
        public void ResetAccelCalibration() { Function<NoArgument>()(); }
        public void ResetMagCalibration() { Function<NoArgument>()(); }
        public void ResetGyroCalibration() { Function<NoArgument>()(); }
        #endregion

        #region Sensor Data
        // Sensor outputs in the units their names give: m/s2, µT, °/s (Dps) or rad/s (Rps)
        public void GetAccelRawData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        /// <summary>
        /// The library fills the caller's struct through the pointer; nothing is returned.
        /// </summary>
        public void GetMagRawData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGyroRawDataDps(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGyroRawDataRps(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetAccelCorrectedData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetMagCorrectedData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetMagSoftironCorrectedData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGyroCorrectedDpsData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGyroCorrectedRpsData(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetAccelFilteredData1(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetMagFilteredData1(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGyroFilteredData1Dps(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGyroFilteredData1Rps(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetGravity(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        public void GetLinearAccel(BsxDataStructures.AxesDataInFloat* data) { Function<PointerArgument>()(data); }
        #endregion

        #region Orientation and Calibration
        // Euler angles in degrees, quaternions, accuracies 0..3 and the soft-iron matrix
        public void GetOrientationDataEulerDegree(BsxDataStructures.EulerInFloat* euler) { Function<PointerArgument>()(euler); }
        public void GetOrientationDataQuat(BsxDataStructures.QuaternionInFloat* quaternion) { Function<PointerArgument>()(quaternion); }
        public void GetImuOrientdataQuat(BsxDataStructures.QuaternionInFloat* quaternion) { Function<PointerArgument>()(quaternion); }
        /// <summary>
        /// Writes one float through the pointer.
        /// </summary>
        public void GetHeadingAccuracyDegree(float* accuracy) { Function<PointerArgument>()(accuracy); }
        public void GetOrientationDataStatus(byte* status) { Function<PointerArgument>()(status); }
        public void GetAccelCalibAccuracy(byte* accuracy) { Function<PointerArgument>()(accuracy); }
        public void GetMagCalibAccuracy(byte* accuracy) { Function<PointerArgument>()(accuracy); }
        public void GetGyroCalibAccuracy(byte* accuracy) { Function<PointerArgument>()(accuracy); }
        /// <summary>
        /// The setter passes the matrix by value, while the getter fills a caller-owned matrix
        /// through a pointer.
        /// </summary>
        public void SetSoftIronCorrectionMatrix(BsxDataStructures.SicMatrix matrix) { Function<SicMatrixArgument>()(matrix); }
        public void GetSoftIronCorrectionMatrix(BsxDataStructures.SicMatrix* matrix) { Function<PointerArgument>()(matrix); }
        #endregion

        #region Settings
        // Data rates, accel range index 0..3 (2/4/8/16 g) and fusion tuning values
        public void SetAccelDataRate(short dataRate) { Function<ShortArgument>()(dataRate); }
        /// <summary>
        /// The short goes straight to the library with no range check here.
        /// </summary>
        public void SetAccelRange(short range) { Function<ShortArgument>()(range); }
        public void SetMagDataRate(short dataRate) { Function<ShortArgument>()(dataRate); }
        /// <summary>
        /// Each of these byte settings reaches the library unchanged, with no check of its value.
        /// </summary>
        public void SetCompassHeadingSensitivity(byte sensitivity) { Function<ByteArgument>()(sensitivity); }
        public void SetNdofOrientCorrectionSpeed(byte speed) { Function<ByteArgument>()(speed); }
        public void SetCompassFilterMode(byte filter) { Function<ByteArgument>()(filter); }
        public void SetMagCalibAccSensitivity(byte sensitivity) { Function<ByteArgument>()(sensitivity); }
        public void SetMagCalibSpeed(byte speed) { Function<ByteArgument>()(speed); }
        public void SetCompassMagCalibAutoRecMode(byte mode) { Function<ByteArgument>()(mode); }
        #endregion

        #region Gestures and Motion Detection
        // Flip gesture (angles in degrees), step counter and detector, significant motion
        public void GetFlipGestureStatus(byte* status) { Function<PointerArgument>()(status); }
        /// <summary>
        /// Both pointers are written by the library, one float for each angle.
        /// </summary>
        public void GetFlipGestureAngle(float* faceUpAngle, float* faceDownAngle) { Function<TwoPointerArguments>()(faceUpAngle, faceDownAngle); }
        /// <summary>
        /// The setter takes two ints, while the getter returns floats.
        /// </summary>
        public void SetFlipGestureAngle(int faceUpAngle, int faceDownAngle) { Function<TwoIntArguments>()(faceUpAngle, faceDownAngle); }
        public void SetStepDetectionOpmode(byte opmode) { Function<ByteArgument>()(opmode); }
        /// <summary>
        /// The pointer must address eight writable bytes, since the count is 64-bit.
        /// </summary>
        public void GetStepCount(UInt64* count) { Function<PointerArgument>()(count); }
        public void GetStepDetectionStatus(byte* status) { Function<PointerArgument>()(status); }
        /// <summary>
        /// The getter writes a UInt16 through the pointer, while the setter below passes one by
        /// value.
        /// </summary>
        public void GetSignificantmotionDetectionOpmode(UInt16* opmode) { Function<PointerArgument>()(opmode); }
        public void SetSignificantmotionDetectionOpmode(UInt16 opmode) { Function<UInt16Argument>()(opmode); }
        /// <summary>
        /// The status is read the same way, as a UInt16 written through the pointer.
        /// </summary>
        public void GetSignificantmotionDetectionStatus(UInt16* status) { Function<PointerArgument>()(status); }
        #endregion
    }
}
