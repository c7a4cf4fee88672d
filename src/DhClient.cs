/*
 * Wraps the native network SDK and its configuration library as static methods on one class. Each
 * public method forwards to a P/Invoke import and fills in zero user-data pointers and fixed
 * optional arguments. When the call fails, shown as false or a zero handle, the method throws an
 * exception that GetLastException builds from the SDK's last-error code. Login differs: it reads
 * the reason from its own out error code and words it through GetLoginErrorMessage. Handles from
 * logins, live play, file searches, downloads and playbacks come back as plain ints, which the
 * caller passes to the matching stop or close method. The only shared state is a lock taken by
 * GetDevConfig and a fixed wait time for the JSON configuration calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace SdkWrapper.Dahua
{
    /// <summary>
    /// The class is sealed and every member is static, so no instance state exists; all callers
    /// share the one native library session.
    /// </summary>
    public sealed class DhClient
    {
        /// <summary>
        /// The path is relative, so it is resolved against the application folder.
        /// </summary>
        private const string DhNetSdkDll = @"Dll\dhnetsdk.dll";
        /// <summary>
        /// The configuration library is resolved the same way as the network library. Only
        /// ParseData and PacketData import from it.
        /// </summary>
        private const string DhConfigSdkDll = @"Dll\dhconfigsdk.dll";

        /// <summary>
        /// Only GetDevConfig takes this lock. Because the lock is static, it serialises
        /// GetDevConfig calls across every login and thread, not per device.
        /// </summary>
        private static object _lockObject = new object();
        /// <summary>
        /// The wait time is in milliseconds. GetNewDevConfig and SetNewDevConfig pass it
        /// explicitly, so the 500 default declared on their imports is never used from this class.
        /// </summary>
        private const int WaitTimeForJsonConfiguration = 5000;

        /// <summary>
        /// GetLastException reads this code straight after a failed call. Another SDK call made
        /// before the read could replace the code it reports.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_GetLastError")]
        private static extern uint CLIENT_GetLastError();

        /// <summary>
        /// The marshaller turns the delegate into a native function pointer, and this class keeps
        /// no reference to it. The caller must keep cbDisConnect alive for as long as the SDK may
        /// call it, or the garbage collector can reclaim it.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_Init")]
        private static extern bool CLIENT_Init(FDisConnect cbDisConnect, IntPtr dwUser);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_Cleanup")]
        private static extern void CLIENT_Cleanup();

        /// <summary>
        /// Unlike the other imports, a failed login is reported as a zero return with the reason in
        /// the out error parameter. Login therefore does not go through GetLastException.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_Login")]
        private static extern int CLIENT_Login(string ipAddress, ushort port, string userName, string password, out NetDeviceInfo netDeviceInfo, out int error);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StartLogin")]
        private static extern int CLIENT_StartLogin(string ipAddress, ushort port, string userName, string password, int specCap, IntPtr capParam, FHaveLogin cbHaveLogin, IntPtr dwUser);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopLogin")]
        private static extern bool CLIENT_StopLogin(int loginId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_Logout")]
        private static extern bool CLIENT_Logout(int loginId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StartSearchDevices")]
        private static extern int CLIENT_StartSearchDevices(FSearchDevices cbSearchDevices, IntPtr userData, string localIp = null);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopSearchDevices")]
        private static extern bool CLIENT_StopSearchDevices(int searchHandle);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_ModifyDevice")]
        private static extern bool CLIENT_ModifyDevice(DeviceNetInfoEx deviceNetInfoEx, uint waitTime, ref int error, IntPtr localIp, IntPtr reserved);

        /// <summary>
        /// [In, Out] asks the marshaller to copy the fields back after the call.
        /// QueryProductionDefinition relies on this to return the filled object.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_QueryProductionDefinition")]
        private static extern bool CLIENT_QueryProductionDefinition(int loginId, [In, Out] DhProductionDefinition dhProductionDefinition, int waitTime = 1000);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_QuerySystemInfo")]
        private static extern bool CLIENT_QuerySystemInfo(int loginId, SystemAbilityTypes systemAbilityType, IntPtr buffer, int bufferSize, out int returnedSize, int waitTime = 1000);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_GetDevConfig")]
        private static extern bool CLIENT_GetDevConfig(int loginId, DevConfigCommand devConfigCommand, int nChannel, IntPtr outBuffer, uint nOutBufferSize, out uint unBytesReturned, int nWaitTime);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SetDevConfig")]
        private static extern bool CLIENT_SetDevConfig(int loginId, DevConfigCommand devConfigCommand, int nChannel, IntPtr inBuffer, uint nInBufferSize, int nWaitTime);

        /// <summary>
        /// StringBuilder parameters are marshalled as a native character buffer of the builder's
        /// capacity. That is why the wrappers pass Capacity as the buffer size.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_GetNewDevConfig")]
        private static extern bool CLIENT_GetNewDevConfig(int loginId, string newDevConfigCommand, int channel, StringBuilder outBuffer, uint outBufferSize, ref int error, int waitTime = 500);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SetNewDevConfig")]
        private static extern bool CLIENT_SetNewDevConfig(int loginId, string newDevConfigCommand, int channel, StringBuilder inBuffer, uint inBufferSize, ref int error, ref int restart, int waitTime = 500);

        [DllImport(DhConfigSdkDll, EntryPoint = "CLIENT_ParseData")]
        private static extern bool CLIENT_ParseData(string newDevConfigCommand, StringBuilder inBuffer, IntPtr outBuffer, uint outBufferSize, ref int returnedLength);

        [DllImport(DhConfigSdkDll, EntryPoint = "CLIENT_PacketData")]
        private static extern bool CLIENT_PacketData(string newDevConfigCommand, IntPtr inBuffer, uint inBufferSize, StringBuilder outBuffer, uint outBufferSize);

        /// <summary>
        /// The caller supplies a byte array, and its whole Length is passed as the buffer size.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_QueryChannelName")]
        private static extern bool CLIENT_QueryChannelName(int loginId, byte[] channelNameBuf, int nBufferLength, out int nChannelCount, int nWaitTime = 1000);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_RealPlayEx")]
        private static extern int CLIENT_RealPlayEx(int loginId, int channelNum, IntPtr hWnd, RealplayTypes realplayType = RealplayTypes.RealPlay);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopRealPlayEx")]
        private static extern bool CLIENT_StopRealPlayEx(int playId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SaveRealData")]
        private static extern bool CLIENT_SaveRealData(int playId, string fileName);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopSaveRealData")]
        private static extern bool CLIENT_StopSaveRealData(int playId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SetRealDataCallBack")]
        private static extern bool CLIENT_SetRealDataCallBack(int playId, FRealDataCallBack cbRealDataCallBack, IntPtr dwUser);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_FindFile")]
        private static extern int CLIENT_FindFile(int loginId, int channelId, RecordFileTypes recordFileType, IntPtr cardId, [In] ref NetTime timeStart, [In] ref NetTime timeEnd, bool searchByTime = false, int waitTime = 1000);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_FindNextFile")]
        private static extern int CLIENT_FindNextFile(int findFileId, out DhNetRecordFileInfo dhNetRecordFileInfo);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_FindClose")]
        private static extern bool CLIENT_FindClose(int findFileId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_QueryRecordFile")]
        private static extern bool CLIENT_QueryRecordFile(int loginId, int channelId, RecordFileTypes recordFileType, [In] ref NetTime timeStart, [In] ref NetTime timeEnd, IntPtr cardId, IntPtr recordFileInfo, int maxLen, ref int fileCount, int waitTime = 1000, bool searchByTime = false);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_QueryRecordStatus")]
        private static extern bool CLIENT_QueryRecordStatus(int loginId, int channelId, RecordFileTypes recordFileType, ref NetTime month, string cardId, out NetRecordStatus netRecordStatus, int waitTime = 1000);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_DownloadByRecordFile")]
        private static extern int CLIENT_DownloadByRecordFile(int loginId, ref DhNetRecordFileInfo dhNetRecordFileInfo, string fileNameToSave, FDownloadPosCallBack cbDownloadPosCallBack, IntPtr userData);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_DownloadByTime")]
        private static extern int CLIENT_DownloadByTime(int loginId, int channelId, RecordFileTypes recordFileType, ref NetTime timeStart, ref NetTime timeEnd, string fileNameToSave, FTimeDownloadPosCallBack cbDownloadPosCallBack, IntPtr userData);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopDownload")]
        private static extern bool CLIENT_StopDownload(int fileHandle);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_PlayBackByRecordFileEx")]
        private static extern int CLIENT_PlayBackByRecordFileEx(int loginId, ref DhNetRecordFileInfo dhNetRecordFileInfo, IntPtr hWnd, FDownloadPosCallBack cbDownloadPosCallBack, IntPtr downloadPosUserData, FRealDataCallBack cbRealDataCallBack, IntPtr dataCallbackUserData);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_PlayBackByTimeEx")]
        private static extern int CLIENT_PlayBackByTimeEx(int loginId, int channelId, ref NetTime timeStart, ref NetTime timeEnd, IntPtr hWnd, FDownloadPosCallBack cbDownloadPosCallBack, IntPtr downloadPosUserData, FRealDataCallBack cbRealDataCallBack, IntPtr dataCallbackUserData);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopPlayBack")]
        private static extern bool CLIENT_StopPlayBack(int playbackId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SeekPlayBack")]
        private static extern bool CLIENT_SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_PlayBackControlDirection")]
        private static extern bool CLIENT_PlayBackControlDirection(int playbackId, int backwardPlayDirection);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_PausePlayBack")]
        private static extern bool CLIENT_PausePlayBack(int playbackId, int pausePlayback);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_FastPlayBack")]
        private static extern bool CLIENT_FastPlayBack(int playbackId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SlowPlayBack")]
        private static extern bool CLIENT_SlowPlayBack(int playbackId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_GetFramePlayBack")]
        private static extern bool CLIENT_GetFramePlayBack(int playbackId, out int fileFrameRate, out int playFrameRate);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SetFramePlayBack")]
        private static extern bool CLIENT_SetFramePlayBack(int playbackId, int playFrameRate);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_NormalPlayBack")]
        private static extern bool CLIENT_NormalPlayBack(int playbackId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StepPlayBack")]
        private static extern bool CLIENT_StepPlayBack(int playbackId, int stop);

        /// <summary>
        /// This import returns void, so no failure can be detected and SetDvrMessCallBack never
        /// throws.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_SetDVRMessCallBack")]
        private static extern void CLIENT_SetDVRMessCallBack(FMessCallBack cbMessage, IntPtr dwUser);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StartListenEx")]
        private static extern bool CLIENT_StartListenEx(int loginId);

        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_StopListen")]
        private static extern bool CLIENT_StopListen(int loginId);

        /// <summary>
        /// The bool stop is marshalled with the default 4-byte Win32 BOOL. The playback imports
        /// instead take int flags that the wrappers convert by hand.
        /// </summary>
        [DllImport(DhNetSdkDll, EntryPoint = "CLIENT_DHPTZControlEx")]
        private static extern bool CLIENT_DHPTZControlEx(int loginId, int channelId, DhPtzCommands dhPtzCommand, int param1, int param2, int param3, bool stop);

        /// <summary>
        /// Maps the SDK's last-error code to an exception type. Code 1 becomes a system exception
        /// and 2 a network exception. Codes 4, 5, 7, 10, 15, 21, 32, 34, 37, 126 and 127 become
        /// operation exceptions. Code 3 and any code not listed become the general wrapper
        /// exception, whose message carries the number.
        /// </summary>
        private static JalteVikSdkWrapperException GetLastException()
        {
            var lastError = CLIENT_GetLastError();
            // The mask clears the top bit before the switch. For example, a raw value of
            // 0x80000004 becomes 4 and yields "Handle is invalid", while a raw value of 7 stays 7.
            var code = Convert.ToInt32(lastError & 0x7fffffff);

            switch (code)
            {
                case 1: //ошибка SDK
                    return new JalteVikSdkWrapperSystemException(Vendors.Dahua, code);

                case 2: //в сети произошла ошибка
                    return new JalteVikSdkWrapperNetworkException("Network mistake", Vendors.Dahua, code);

                case 3:
                    return new JalteVikSdkWrapperException($"Данный код исключения ({code}) еще не был документирован", Vendors.Dahua, code);

                case 4: //дескриптор недействителен
                    return new JalteVikSdkWrapperOperationException("Handle is invalid", Vendors.Dahua, code);

                case 5:
                    return new JalteVikSdkWrapperOperationException("Failed to open channel", Vendors.Dahua, code);

                case 7:  //неправильный параметр функции SDK, введённый пользователем
                    return new JalteVikSdkWrapperOperationException("неправильный параметр функции SDK, введённый пользователем", Vendors.Dahua, code);

                case 10: //ошибка при запросе ресурсов рендера
                    return new JalteVikSdkWrapperOperationException("Error occurs when apply for render resources", Vendors.Dahua, code);

                case 15:
                    return new JalteVikSdkWrapperOperationException("The record library has not been initialized", Vendors.Dahua, code);

                case 21: //ошибка проверки полученных данных
                    return new JalteVikSdkWrapperOperationException("Ошибка возникла при верификации полученных данных", Vendors.Dahua, code);

                case 32: //не удалось получить системные параметры GETCFG_SYSATTR
                    return new JalteVikSdkWrapperOperationException("Failed to get system property setup GETCFG_SYSATTR", Vendors.Dahua, code);

                case 34: //не удалось получить общие параметры GETCFG_SYSCFG
                    return new JalteVikSdkWrapperOperationException("Failed to get general property", Vendors.Dahua, code);

                case 37: //не удалось получить имя канала SDK_CONFIG_GETCFG
                    return new JalteVikSdkWrapperOperationException("Не удалось получить имя канала", Vendors.Dahua, code);

                case 126: //ошибка рендера при пошаговом воспроизведении
                    return new JalteVikSdkWrapperOperationException("ошибка рендера при пошаговом воспроизведении", Vendors.Dahua, code);

                case 127: //ошибка задания частоты кадров рендера
                    return new JalteVikSdkWrapperOperationException("ошибка задания частоты кадров рендера", Vendors.Dahua, code);

                default:
                    return new JalteVikSdkWrapperException($"Данный код исключения ({code}) еще не был документирован", Vendors.Dahua, code);
            }
        }

        /// <summary>
        /// Passes a zero user pointer. On a false return it throws the mapped last error, so a
        /// caller that gets back normally knows initialisation succeeded.
        /// </summary>
        public static void Init(FDisConnect cbDisConnect)
        {
            if (!CLIENT_Init(cbDisConnect, IntPtr.Zero))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// The native call returns nothing, so teardown problems are not reported to the caller.
        /// </summary>
        public static void Cleanup()
        {
            CLIENT_Cleanup();
        }

        /// <summary>
        /// Returns the nonzero login handle that the other methods take as loginId. On failure it
        /// throws an exception whose type depends on the SDK's out error code, not on GetLastError.
        /// </summary>
        public static int Login(string ipAddress, ushort port, string userName, string password, out NetDeviceInfo netDeviceInfo)
        {
            int error;
            var result = CLIENT_Login(ipAddress, port, userName, password, out netDeviceInfo, out error);
            if (result != 0)
            {
                return result;
            }

            // Error code 0 maps to a null message. If the SDK returned a zero handle with error 0,
            // the default branch throws the general exception with a null message.
            var errorMessage = GetLoginErrorMessage(error);
            // The exception type depends only on these two codes: 5 (account locked) and 3 (no
            // answer in time). Every other code becomes the general wrapper exception.
            switch (error)
            {
                case 5:
                    throw new JalteVikSdkWrapperAuthenticationException(errorMessage, Vendors.Dahua);

                case 3:
                    throw new JalteVikSdkWrapperNetworkException(errorMessage, Vendors.Dahua);

                default:
                    throw new JalteVikSdkWrapperException(errorMessage, Vendors.Dahua);
            }
        }

        /// <summary>
        /// Public, so callers can word codes delivered elsewhere, such as to an asynchronous login
        /// callback. Codes 8 and 9 share one message, 0 yields null, and anything above 10 or below
        /// 0 yields the undocumented-code text.
        /// </summary>
        public static string GetLoginErrorMessage(int error)
        {
            switch (error)
            {
                case 0:
                    return null;

                case 1:
                    return "неправильный пароль";

                case 2:
                    return "имя пользователя не существует";

                case 3:
                    return "истекло время ожидания ответа";

                case 4:
                    return "с данной учетной записи уже выполнен вход";

                case 5:
                    return "учетная запись заблокирована";

                case 6:
                    return "учетная запись находится в черном списке";

                case 7:
                    return "недостаточно ресурсов, система занята";

                case 8:
                case 9:
                    return "подключение не удалось";

                case 10:
                    return "превышено максимальное количество подключений";

                default:
                    return "данный код ошибки не был описан в документации";
            }
        }

        /// <summary>
        /// Starts a login that reports its result through cbHaveLogin. It passes no special
        /// capability (0) and no capability parameters. The returned nonzero value is the handle
        /// that StopLogin takes; a zero return throws. As with Init, the caller must keep the
        /// delegate alive.
        /// </summary>
        public static int StartLogin(string ipAddress, ushort port, string userName, string password, FHaveLogin cbHaveLogin)
        {
            var result = CLIENT_StartLogin(ipAddress, port, userName, password, 0, IntPtr.Zero, cbHaveLogin, IntPtr.Zero);
            if (result == 0)
            {
                throw GetLastException();
            }

            return result;
        }

        /// <summary>
        /// Takes the handle returned by StartLogin, not a loginId from Login.
        /// </summary>
        public static void StopLogin(int loginId)
        {
            if (!CLIENT_StopLogin(loginId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Takes the handle returned by Login. Any play, search or listen sessions opened with it
        /// are separate handles and are not closed here.
        /// </summary>
        public static void Logout(int loginId)
        {
            if (!CLIENT_Logout(loginId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// A null local address is passed, so the SDK chooses the interface itself. The returned
        /// nonzero handle must later go to StopSearchDevices. The callback delegate must outlive
        /// the search.
        /// </summary>
        public static int StartSearchDevices(FSearchDevices cbSearchDevices)
        {
            var result = CLIENT_StartSearchDevices(cbSearchDevices, IntPtr.Zero, null);
            if (result == 0)
            {
                throw GetLastException();
            }

            return result;
        }

        public static void StopSearchDevices(int searchHandle)
        {
            if (!CLIENT_StopSearchDevices(searchHandle))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// The struct is passed by value, and the local address and reserved pointer are sent as
        /// zero. The ref error is handed straight to the SDK, but the exception thrown on failure
        /// is built from GetLastError, not from that value.
        /// </summary>
        public static void ModifyDevice(DeviceNetInfoEx deviceNetInfoEx, uint waitTime, ref int error)
        {
            if (!CLIENT_ModifyDevice(deviceNetInfoEx, waitTime, ref error, IntPtr.Zero, IntPtr.Zero))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Allocates a fresh definition object for each call and returns it only after the SDK has
        /// filled it. A failed query throws instead of returning a partly filled object.
        /// </summary>
        public static DhProductionDefinition QueryProductionDefinition(int loginId)
        {
            var prodDef = new DhProductionDefinition();
            if (!CLIENT_QueryProductionDefinition(loginId, prodDef))
            {
                throw GetLastException();
            }

            return prodDef;
        }

        /// <summary>
        /// The caller owns buffer and must size it for the chosen ability type. The return value is
        /// the number of bytes the SDK reports it wrote, which may be less than bufferSize.
        /// </summary>
        public static int QuerySystemInfo(int loginId, SystemAbilityTypes systemAbilityType, IntPtr buffer, int bufferSize, int waitTime = 1000)
        {
            int filledBufferSize;
            if (!CLIENT_QuerySystemInfo(loginId, systemAbilityType, buffer, bufferSize, out filledBufferSize, waitTime))
            {
                throw GetLastException();
            }

            return filledBufferSize;
        }

        /// <summary>
        /// Returns the number of bytes written into the caller-owned outBuffer. Of all the methods
        /// here, only this one runs inside _lockObject, so concurrent GetDevConfig calls wait for
        /// each other. Its default wait of 2000 ms is longer than SetDevConfig's 1000.
        /// </summary>
        public static uint GetDevConfig(int loginId, DevConfigCommand devConfigCommand, int nChannel, IntPtr outBuffer, uint unOutBufferSize, int nWaitTime = 2000)
        {
            uint unBytesReturned;
            lock (_lockObject) //多线程获取,异步回调里面同时获取可能导致获取失败，所以加锁。
            {
                if (!CLIENT_GetDevConfig(loginId, devConfigCommand, nChannel, outBuffer, unOutBufferSize, out unBytesReturned, nWaitTime))
                {
                    throw GetLastException();
                }
                return unBytesReturned;
            }
        }

        /// <summary>
        /// No lock is taken here, so a SetDevConfig can run alongside a locked GetDevConfig.
        /// </summary>
        public static void SetDevConfig(int loginId, DevConfigCommand devConfigCommand, int nChannel, IntPtr inBuffer, uint nInBufferSize, int nWaitTime = 1000)
        {
            if (!CLIENT_SetDevConfig(loginId, devConfigCommand, nChannel, inBuffer, nInBufferSize, nWaitTime))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// The buffer size is taken from outBuffer.Capacity, so the caller must create the builder
        /// with enough capacity up front. For example, new StringBuilder(65536) sends 65536. A null
        /// builder throws NullReferenceException before the SDK is called.
        /// </summary>
        public static void GetNewDevConfig(int loginId, string newDevConfigCommand, int channel, StringBuilder outBuffer, ref int error)
        {
            if (!CLIENT_GetNewDevConfig(loginId, newDevConfigCommand, channel, outBuffer, (uint)outBuffer.Capacity, ref error, WaitTimeForJsonConfiguration))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Sends inBuffer with its Capacity, not its Length, as the size, and waits up to
        /// WaitTimeForJsonConfiguration. The SDK writes back through the ref error and ref restart
        /// values.
        /// </summary>
        public static void SetNewDevConfig(int loginId, string newDevConfigCommand, int channel, StringBuilder inBuffer, ref int error, ref int restart)
        {
            if (!CLIENT_SetNewDevConfig(loginId, newDevConfigCommand, channel, inBuffer, (uint)inBuffer.Capacity, ref error, ref restart, WaitTimeForJsonConfiguration))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Converts the text in inBuffer into the binary outBuffer, the reverse direction of
        /// PacketData. Unlike most methods here, it returns the SDK's bool instead of throwing, so
        /// the caller must check the result.
        /// </summary>
        public static bool ParseData(string newDevConfigCommand, StringBuilder inBuffer, IntPtr outBuffer, uint outBufferSize, ref int returnedLength)
        {
            return CLIENT_ParseData(newDevConfigCommand, inBuffer, outBuffer, outBufferSize, ref returnedLength);
        }

        /// <summary>
        /// Writes the text form of the binary inBuffer into outBuffer, limited by the builder's
        /// Capacity. Failure is returned as false, not thrown.
        /// </summary>
        public static bool PacketData(string newDevConfigCommand, IntPtr inBuffer, uint inBufferSize, StringBuilder outBuffer)
        {
            return CLIENT_PacketData(newDevConfigCommand, inBuffer, inBufferSize, outBuffer, (uint)outBuffer.Capacity);
        }

        /// <summary>
        /// The buffer size is the array Length, so a null array throws NullReferenceException
        /// before the SDK call. On success, nChannelCount holds what the SDK reports.
        /// </summary>
        public static void QueryChannelName(int loginId, byte[] channelNameBuf, out int nChannelCount, int nWaitTime = 1000)
        {
            if (!CLIENT_QueryChannelName(loginId, channelNameBuf, channelNameBuf.Length, out nChannelCount, nWaitTime))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Returns the nonzero play handle used by StopRealPlayEx, SaveRealData, StopSaveRealData
        /// and SetRealDataCallBack. A zero result throws.
        /// </summary>
        public static int RealPlayEx(int loginId, int channelNum, IntPtr hWnd, RealplayTypes realplayType = RealplayTypes.RealPlay)
        {
            var playId = CLIENT_RealPlayEx(loginId, channelNum, hWnd, realplayType);
            if (playId == 0)
            {
                throw GetLastException();
            }

            return playId;
        }

        /// <summary>
        /// The stop runs on a thread-pool task and this method returns at once. Callers cannot
        /// assume the stream has stopped when it returns, and an exception thrown inside the task
        /// does not reach this caller.
        /// </summary>
        public static void StopRealPlayEx(int playId)
        {
            Task.Factory.StartNew(() =>
            {
                if (!CLIENT_StopRealPlayEx(playId))
                {
                    throw GetLastException();
                }
            });
        }

        /// <summary>
        /// Begins writing the stream of playId to fileName. StopSaveRealData with the same handle
        /// ends the writing.
        /// </summary>
        public static void SaveRealData(int playId, string fileName)
        {
            if (!CLIENT_SaveRealData(playId, fileName))
            {
                throw GetLastException();
            }
        }

        public static void StopSaveRealData(int playId)
        {
            if (!CLIENT_StopSaveRealData(playId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// A zero user pointer is passed. The delegate must stay referenced by the caller while
        /// data can arrive.
        /// </summary>
        public static void SetRealDataCallBack(int playId, FRealDataCallBack cbRealDataCallBack)
        {
            if (!CLIENT_SetRealDataCallBack(playId, cbRealDataCallBack, IntPtr.Zero))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// timeStart and timeEnd arrive by value, so ref refers to this method's own copies and the
        /// caller's structs are never changed. The returned nonzero handle is meant for
        /// FindNextFile and then FindClose.
        /// </summary>
        public static int FindFile(int loginId, int channelId, RecordFileTypes recordFileType, IntPtr cardId, NetTime timeStart, NetTime timeEnd)
        {
            var findFileId = CLIENT_FindFile(loginId, channelId, recordFileType, cardId, ref timeStart, ref timeEnd);
            if (findFileId == 0)
            {
                throw GetLastException();
            }

            return findFileId;
        }

        /// <summary>
        /// Returns true when the SDK returns 1 and a record was written to dhNetRecordFileInfo. Any
        /// other value except -1, such as 0, returns false, which ends a search loop. A result of
        /// -1 throws an operation exception without reading GetLastError.
        /// </summary>
        public static bool FindNextFile(int findFileId, out DhNetRecordFileInfo dhNetRecordFileInfo)
        {
            var result = CLIENT_FindNextFile(findFileId, out dhNetRecordFileInfo);
            if (result == -1)
            {
                throw new JalteVikSdkWrapperOperationException("Неправильный параметр в функции CLIENT_FindNextFile()", Vendors.Dahua);
            }

            return result == 1;
        }

        /// <summary>
        /// Closes a handle from FindFile. Call it after FindNextFile returns false, and also when a
        /// search loop stops early.
        /// </summary>
        public static void FindClose(int findFileId)
        {
            if (!CLIENT_FindClose(findFileId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// recordFileInfo is a caller-owned buffer of maxLen bytes. After success, fileCount holds
        /// the number of entries the SDK reports. As with FindFile, the times are local copies.
        /// </summary>
        public static void QueryRecordFile(int loginId, int channelId, RecordFileTypes recordFileType, NetTime timeStart, NetTime timeEnd, IntPtr cardId, IntPtr recordFileInfo, int maxLen, ref int fileCount)
        {
            if (!CLIENT_QueryRecordFile(loginId, channelId, recordFileType, ref timeStart, ref timeEnd, cardId, recordFileInfo, maxLen, ref fileCount))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Always passes an empty card id. month is a local copy sent by reference.
        /// </summary>
        public static void QueryRecordStatus(int loginId, int channelId, RecordFileTypes recordFileType, NetTime month, out NetRecordStatus netRecordStatus)
        {
            if (!CLIENT_QueryRecordStatus(loginId, channelId, recordFileType, ref month, string.Empty, out netRecordStatus))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// The record struct is copied into this method and passed by reference to the copy. The
        /// returned nonzero handle goes to StopDownload. The progress delegate must outlive the
        /// download.
        /// </summary>
        public static int DownloadByRecordFile(int loginId, DhNetRecordFileInfo dhNetRecordFileInfo, string fileNameToSave, FDownloadPosCallBack cbDownloadPosCallBack)
        {
            var fileHandle = CLIENT_DownloadByRecordFile(loginId, ref dhNetRecordFileInfo, fileNameToSave, cbDownloadPosCallBack, IntPtr.Zero);
            if (fileHandle == 0)
            {
                throw GetLastException();
            }

            return fileHandle;
        }

        public static int DownloadByTime(int loginId, int channelId, NetTime timeStart, NetTime timeEnd, string fileNameToSave, FTimeDownloadPosCallBack cbDownloadPosCallBack)
        {
            // The record-file type is always sent as RecordFileTypes.All from this wrapper; the
            // caller cannot choose it.
            var fileHandle = CLIENT_DownloadByTime(loginId, channelId, RecordFileTypes.All, ref timeStart, ref timeEnd, fileNameToSave, cbDownloadPosCallBack, IntPtr.Zero);
            if (fileHandle == 0)
            {
                throw GetLastException();
            }

            return fileHandle;
        }

        /// <summary>
        /// Accepts handles from both DownloadByRecordFile and DownloadByTime.
        /// </summary>
        public static void StopDownload(int fileHandle)
        {
            if (!CLIENT_StopDownload(fileHandle))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Zero user pointers are sent for both callbacks. The returned nonzero handle drives the
        /// playback-control methods below and ends with StopPlayBack.
        /// </summary>
        public static int PlayBackByRecordFileEx(int loginId, DhNetRecordFileInfo dhNetRecordFileInfo, IntPtr hWnd, FDownloadPosCallBack cbDownloadPosCallBack, FRealDataCallBack cbRealDataCallBack)
        {
            var playbackId = CLIENT_PlayBackByRecordFileEx(loginId, ref dhNetRecordFileInfo, hWnd, cbDownloadPosCallBack, IntPtr.Zero, cbRealDataCallBack, IntPtr.Zero);
            if (playbackId == 0)
            {
                throw GetLastException();
            }

            return playbackId;
        }

        /// <summary>
        /// Same contract as PlayBackByRecordFileEx, but selects the recording by channel and time
        /// range. The times are local copies.
        /// </summary>
        public static int PlayBackByTimeEx(int loginId, int channelId, NetTime timeStart, NetTime timeEnd, IntPtr hWnd, FDownloadPosCallBack cbDownloadPosCallBack, FRealDataCallBack cbRealDataCallBack)
        {
            var playbackId = CLIENT_PlayBackByTimeEx(loginId, channelId, ref timeStart, ref timeEnd, hWnd, cbDownloadPosCallBack, IntPtr.Zero, cbRealDataCallBack, IntPtr.Zero);
            if (playbackId == 0)
            {
                throw GetLastException();
            }

            return playbackId;
        }

        public static void StopPlayBack(int playbackId)
        {
            if (!CLIENT_StopPlayBack(playbackId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Both offsets are handed to the SDK unchanged as unsigned values.
        /// </summary>
        public static void SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte)
        {
            if (!CLIENT_SeekPlayBack(playbackId, offsetTime, offsetByte))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Converts the bool to 1 for backward and 0 for forward, because the import takes an int
        /// flag.
        /// </summary>
        public static void PlayBackControlDirection(int playbackId, bool backwardPlayDirection)
        {
            if (!CLIENT_PlayBackControlDirection(playbackId, backwardPlayDirection ? 1 : 0))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// true sends 1 to pause and false sends 0 to resume, through the same int flag.
        /// </summary>
        public static void PausePlayBack(int playbackId, bool pausePlayback)
        {
            if (!CLIENT_PausePlayBack(playbackId, pausePlayback ? 1 : 0))
            {
                throw GetLastException();
            }
        }

        public static void FastPlayBack(int playbackId)
        {
            if (!CLIENT_FastPlayBack(playbackId))
            {
                throw GetLastException();
            }
        }

        public static void SlowPlayBack(int playbackId)
        {
            if (!CLIENT_SlowPlayBack(playbackId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Both frame rates are written only by the SDK. If the call fails, the method throws and
        /// the out values should not be used.
        /// </summary>
        public static void GetFramePlayBack(int playbackId, out int fileFrameRate, out int playFrameRate)
        {
            if (!CLIENT_GetFramePlayBack(playbackId, out fileFrameRate, out playFrameRate))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// The rate is passed through as given, with no range check in this wrapper.
        /// </summary>
        public static void SetFramePlayBack(int playbackId, int playFrameRate)
        {
            if (!CLIENT_SetFramePlayBack(playbackId, playFrameRate))
            {
                throw GetLastException();
            }
        }

        public static void NormalPlayBack(int playbackId)
        {
            if (!CLIENT_NormalPlayBack(playbackId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// true is sent as 1 and false as 0, matching the other int flags on the playback imports.
        /// </summary>
        public static void StepPlayBack(int playbackId, bool stop)
        {
            if (!CLIENT_StepPlayBack(playbackId, stop ? 1 : 0))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// Registers a process-wide message callback with a zero user pointer. The caller must keep
        /// the delegate referenced while messages may arrive.
        /// </summary>
        public static void SetDvrMessCallBack(FMessCallBack cbMessage)
        {
            CLIENT_SetDVRMessCallBack(cbMessage, IntPtr.Zero);
        }

        /// <summary>
        /// Pairs with StopListen on the same loginId.
        /// </summary>
        public static void StartListenEx(int loginId)
        {
            if (!CLIENT_StartListenEx(loginId))
            {
                throw GetLastException();
            }
        }

        public static void StopListen(int loginId)
        {
            if (!CLIENT_StopListen(loginId))
            {
                throw GetLastException();
            }
        }

        /// <summary>
        /// The three int parameters are passed unchanged, and their meaning depends on
        /// dhPtzCommand. stop is marshalled as a BOOL.
        /// </summary>
        public static void DhPtzControlEx(int loginId, int channelId, DhPtzCommands dhPtzCommand, int param1, int param2, int param3, bool stop)
        {
            if (!CLIENT_DHPTZControlEx(loginId, channelId, dhPtzCommand, param1, param2, param3, stop))
            {
                throw GetLastException();
            }
        }
    }
}
