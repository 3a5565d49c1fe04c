/*
 * Client for a local settings service, reached over the named pipe "EvdavelService". Each public
 * setter or getter builds a 3-byte request through WritePipeSyncAndGetResponse. That method calls
 * Transact to connect on demand, write the request and read the reply. HandleResultCallback then
 * turns the shared transact_error and pipe_error fields into one OnError or OnSuccess call. Each
 * request overwrites those fields, so a request and its HandleResultCallback must run back to back
 * with no other request in between. A ServiceWatchdog started in the constructor reports service
 * up and down changes through OnRunningStateChange until Close stops it.
 */
using System;
using System.IO.Pipes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Evdavel {
    public class EvbeTra {
        /// <summary>
        /// Status byte of the last reply that was read. HandleResultCallback consults it only when
        /// transact_error is empty, which means a read of at least 2 bytes just happened, so a
        /// value left over from an earlier request is never used.
        /// </summary>
        byte pipe_error;
        NamedPipeClientStream pipe;
        /// <summary>
        /// Milliseconds Connect waits for the server end of the pipe before falling into its catch
        /// branch.
        /// </summary>
        const int pipe_timeout = 5000;
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER, used only by the two registry helpers below.
        /// </summary>
        const string registry_key = "SOFTWARE\\Evdavel Labs\\ServiceSettings";

        /// <summary>
        /// Stays null if the constructor's watchdog setup throws; Close tolerates that through its
        /// own catch.
        /// </summary>
        ServiceWatchdog _watchdog;

        /// <summary>
        /// Runs on the watchdog's polling thread, not the caller's, so OnRunningStateChange
        /// handlers are invoked there; the message text is dropped.
        /// </summary>
        void ServiceWatchdogCb(bool active, string msg)
        {
            OnRunningStateChange?.Invoke(active);
        }


        //All available controller settings
        public enum Setting
        {
            /// <summary>
            /// Used only to tag connection failures reported from Connect.
            /// </summary>
            Connect,
            Enabled,
            WALEnabled,
            WOAEnabled,
            PreDimInterval,
            TimeToLockAfterDimInterval,
            /// <summary>
            /// Shared by both external-monitor options, so a listener cannot tell a WAL result from
            /// a WOA external-monitor result by this value alone.
            /// </summary>
            EnabledWithExternalMonitor
        }

        public class Error
        {
            public enum ErrorType
            {
                SetOptionFailed,
                GetOptionFailed,
                ConnectionFailed
            }
            public ErrorType errorType;
            /// <summary>
            /// HandleResultCallback appends to this, so every call site builds a fresh Error.
            /// </summary>
            public string message;

            public Error(ErrorType errType, string msg)
            {
                errorType = errType;
                message = msg;
            }
            
        }

        //Callback to report errors
        public delegate void ReportError(Setting setting, Error error);
        //Callback to report successful change in values
        public delegate void ReportSucess(Setting setting, object value);

        public delegate void ReportServiceRunningState(bool serviceIsRunning);

        /// <summary>
        /// OnSuccess and OnError run synchronously on the thread that issued the request.
        /// </summary>
        public ReportSucess OnSuccess;
        public ReportError OnError;
        public ReportServiceRunningState OnRunningStateChange;

        /// <summary>
        /// Empty means the last Transact completed a read of at least 2 bytes. Any other text makes
        /// HandleResultCallback report an error regardless of the service's status byte.
        /// </summary>
        string transact_error = "";

        public EvbeTra() {

            try
            {
                // Polls the service named "EvdavelVPS" every 1000 ms; any exception during setup
                // is swallowed, so construction does not fail because of it.
                _watchdog = new ServiceWatchdog("EvdavelVPS", ServiceWatchdogCb, 1000);
                _watchdog.start();
            }catch { }
        }

        public bool Connect()
        {
            try
            {
                // Closing any previous stream first lets Connect be called again to reconnect
                // without keeping the old handle open.
                pipe?.Close();
                pipe = new NamedPipeClientStream(".", "EvdavelService", PipeDirection.InOut, PipeOptions.None);
                // Blocks up to pipe_timeout. If no server is available, the catch below reports
                // the same ConnectionFailed error as the IsConnected check.
                pipe.Connect(pipe_timeout);
                // In message mode, Transact's single Read takes one reply message.
                pipe.ReadMode = PipeTransmissionMode.Message;
                if (pipe.IsConnected == false)
                {
                    OnError?.Invoke(Setting.Connect, new Error(Error.ErrorType.ConnectionFailed, "Could not connect to the service"));
                    return false;
                }
                return true;
            }catch {
                OnError?.Invoke(Setting.Connect, new Error(Error.ErrorType.ConnectionFailed, "Could not connect to the service"));
                return false;
            }
        }

        //Needs to be called when done with controller
        public void Close() {
            // Each cleanup step has its own try, so a failure while closing the pipe still lets
            // the watchdog stop.
            try {
                if (pipe != null) {
                    pipe.Close();
                    pipe = null;
                }
            }
            catch { }

            try
            {
                _watchdog.stop();
            }
            catch { }
        }


        /// <summary>
        /// Runs Close on the finalizer thread if the object is collected without Close. Stopping
        /// the watchdog there waits for its thread to finish its current poll and sleep.
        /// </summary>
        ~EvbeTra() {
            Close();
         }


        /// <summary>
        /// Sends one request and reads at most 3 bytes back. Returns the byte count read, or 0 with
        /// output null when not connected or when the pipe throws. Byte 2 of the reply is kept as
        /// the service error code for GetError; a reply shorter than 2 bytes, as when the service
        /// closes the pipe, sets the transact error.
        /// </summary>
        int Transact(in byte[] input, out byte[] output) {

            // Cleared first so HandleResultCallback sees only this request's outcome.
            transact_error = "";

            try {
                // Connect reports its own ConnectionFailed through OnError. If it fails, the check
                // below also sets transact_error, so the calling setting receives a second
                // OnError.
                if (pipe == null || pipe.IsConnected == false)
                    Connect();

                if (pipe.IsConnected == false)
                {
                    transact_error = "Not connected to the service";
                    output = null;
                    return 0;
                }

                pipe.Write(input, 0, input.Length);
                output = new byte[3];
                int size = pipe.Read(output, 0, output.Length);
                // output is freshly zeroed, so a 2-byte reply leaves this at 0 (OK). Example:
                // reply {x, 30, 0} gives value 30 with status OK.
                pipe_error = output[2];
                if (size < 2)
                    transact_error = "Failed to communicate with the service";
                return size;
            } catch {
                transact_error = "Failed to communicate with the service" ;
                output = null;
                return 0;
            }
        }
        /// <summary>
        /// Requests are always 3 bytes: id, data and a zero pad. A reply shorter than 2 bytes
        /// yields 255, which the Get methods then treat as "off" (bool) or return as 255 (int),
        /// and reaches OnError.
        /// </summary>
        byte WritePipeSyncAndGetResponse(byte id, byte data) {
            byte[] input = new byte[3];
            byte[] output;
            // Request layout: byte 0 is an EVENT value and byte 1 is the argument (1 or 0 for
            // on/off, seconds for intervals, 0 for getters).
            input[0] = id;
            input[1] = data;
            input[2] = 0;

            if (Transact(in input, out output) >= 2)
            {
                // Byte 1 of the reply is the value handed to the caller; the status byte stays in
                // pipe_error for HandleResultCallback.
                return output[1];
            }

            return 255;
        }

        int GetError()
        {
            return pipe_error;
        }

        string GetTransactError() {
            return transact_error;
        }


        void WriteToRegistryInt(string s_key, int s_value) {
            // CreateSubKey opens the key, or creates it if absent, with write access.
            RegistryKey reg_key = Registry.CurrentUser.CreateSubKey(registry_key);
            reg_key.SetValue(s_key, s_value);
            reg_key.Close();
        }
        int ReadRegistryValueInt(string s_key) {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(registry_key);
            // Registry.GetValue takes the full path from regKey.Name, and the cast below requires
            // a DWORD stored under s_key.
            object value = Registry.GetValue(regKey.Name, s_key, null);
            regKey.Close();
            return (int) value;
        }

        //Handle error/success
        void HandleResultCallback(Setting setting, object res, Error error)
        {
            // Reads the state left by the immediately preceding Transact, so it must run right
            // after that request.
            int return_error = GetError();
            string transaction_error = GetTransactError();

            // A transport failure takes precedence over a nonzero service status, and only a clean
            // round trip reaches OnSuccess with res.
            if (!transaction_error.Equals(""))
            {
                // private connection error
                error.message += ". " + transaction_error;
                if (OnError != null)
                    OnError(setting, error);
            } else if (return_error != (int)PIPE_ERROR.OK)
            {
                // error from the Service
                error.message += ". Error code: " + Convert.ToString(return_error);
                if (OnError != null)
                    OnError(setting, error);
            }
            else
            {
                // Success
                if (OnSuccess != null)
                    OnSuccess(setting, res);
            }
        }


        //Set WAL enabled
        public void EnableWAL()
        {
            // WAL and WOA use separate event IDs for enable and disable, while the
            // external-monitor options below share one ID each and differ only in the data byte.
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_WAL_ENABLE, 1);
            // Convert.ToBoolean treats any nonzero reply as true, so the fallback 255 would read
            // as true. That case always has transact_error set, though, so it goes to OnError and
            // never reaches OnSuccess.
            HandleResultCallback(Setting.WALEnabled, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not enable WAL"));
        }


        //Set WAL disabled
        public void DisableWAL()
        {
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_WAL_DISABLE, 0);
            HandleResultCallback(Setting.WALEnabled, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not disable WAL"));
        }


        //Set WOA enabled
        public void EnableWOA()
        {
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_WOA_ENABLE, 1);
            HandleResultCallback(Setting.WOAEnabled, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not enable WOA"));
        }


        //Set WOA disabled
        public void DisableWOA()
        {
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_WOA_DISABLE, 0);
            HandleResultCallback(Setting.WOAEnabled, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not disable WOA"));
        }


        //Set PreDimInterval (how long to wait until triggering the pre dim event)
        public void SetPreDimInterval(int time_in_seconds)
        {
            const int PRE_DIM_LOWER_LIMIT = 5;
            const int PRE_DIM_UPPER_LIMIT = 55;

            // Clamping to 5..55 keeps the value within a byte before the cast: 3 becomes 5 and 70
            // becomes 55. OnSuccess receives reply byte 1, which need not equal the argument
            // passed in.
            if (time_in_seconds < PRE_DIM_LOWER_LIMIT)
                time_in_seconds = PRE_DIM_LOWER_LIMIT;
            else if (time_in_seconds > PRE_DIM_UPPER_LIMIT)
                time_in_seconds = PRE_DIM_UPPER_LIMIT;

            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_PRE_DIM_INTERVAL, (byte)time_in_seconds);
            HandleResultCallback(Setting.PreDimInterval, Convert.ToInt32(result), new Error(Error.ErrorType.SetOptionFailed, "Could not set Pre Dim Interval"));
        }


        //Set TimeToLockAfterDim (how long does the pre dim event last; after that the lock event is sent)
        public void SetTimeToLockAfterDimInterval(int time_in_seconds)
        {
            const int TIME_TO_LOCK_LOWER_LIMIT = 5;
            const int TIME_TO_LOCK_UPPER_LIMIT = 55;

            // Same 5..55 second clamp as SetPreDimInterval.
            if (time_in_seconds < TIME_TO_LOCK_LOWER_LIMIT)
                time_in_seconds = TIME_TO_LOCK_LOWER_LIMIT;
            else if (time_in_seconds > TIME_TO_LOCK_UPPER_LIMIT)
                time_in_seconds = TIME_TO_LOCK_UPPER_LIMIT;

            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_TIME_TO_LOCK_AFTER_DIM_INTERVAL, (byte)time_in_seconds);
            HandleResultCallback(Setting.TimeToLockAfterDimInterval, Convert.ToInt32(result), new Error(Error.ErrorType.SetOptionFailed, "Could not set Time to Lock After Dim Interval"));
        }
        
        //Enable WOA with ext monitor
        public void EnableWOAWithExternalMonitor()
        {
            // Data 1 turns the option on; DisableWOAWithExternalMonitor sends the same event with
            // 0.
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_ALLOW_APPROACH_WITH_EXTERNAL_MONITOR, 1);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not enable WOA with external monitor"));
        }
        
        //Disable WOA with ext monitor
        public void DisableWOAWithExternalMonitor()
        {
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_ALLOW_APPROACH_WITH_EXTERNAL_MONITOR, 0);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not disable WOA with external monitor"));
        }
        
        //Enable WAL with ext monitor
        public void EnableWALWithExternalMonitor()
        {
            // Like the WOA variant, reports under Setting.EnabledWithExternalMonitor with data 1
            // for on and 0 for off.
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_ALLOW_LEAVE_WITH_EXTERNAL_MONITOR, 1);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not enable WAL with external monitor"));
        }

        //Disable WAL with ext monitor
        public void DisableWALWithExternalMonitor()
        {
            byte result = WritePipeSyncAndGetResponse((byte)EVENT.HPD_ALLOW_LEAVE_WITH_EXTERNAL_MONITOR, 0);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(result), new Error(Error.ErrorType.SetOptionFailed, "Could not disable WAL with external monitor"));
        }
        

        /// <summary>
        /// All pipe I/O runs synchronously before returning, and the Task is already completed, so
        /// awaiting it adds no asynchrony.
        /// </summary>
        public Task<bool> GetWOAEnabled() {
            byte settingVal = WritePipeSyncAndGetResponse((byte)EVENT.HPD_GET_WOA_ENABLED, 0);
            HandleResultCallback(Setting.WOAEnabled, Convert.ToBoolean(settingVal), new Error(Error.ErrorType.GetOptionFailed, "Could not get WOA status"));
            bool settingIsOn = (settingVal == 1);
            return Task.FromResult(settingIsOn);
        }

        public Task<bool> GetWALEnabled() {
            byte settingVal = WritePipeSyncAndGetResponse((byte)EVENT.HPD_GET_WAL_ENABLED, 0);
            HandleResultCallback(Setting.WALEnabled, Convert.ToBoolean(settingVal), new Error(Error.ErrorType.GetOptionFailed, "Could not get WAL status"));
            bool settingIsOn = (settingVal == 1);
            return Task.FromResult(settingIsOn);
        }

        public Task<int> GetPreDimInterval() {
            byte settingVal = WritePipeSyncAndGetResponse((byte)EVENT.HPD_GET_PRE_DIM_INTERVAL, 0);
            HandleResultCallback(Setting.PreDimInterval, Convert.ToInt32(settingVal), new Error(Error.ErrorType.GetOptionFailed, "Could not get Pre Dim Interval"));
            // Callers that need to tell the failure value 255 apart from a real reply must watch
            // OnError.
            return Task.FromResult((int)settingVal);
        }

        public Task<int> GetTimeToLockAfterDimInterval() {
            byte settingVal = WritePipeSyncAndGetResponse((byte)EVENT.HPD_GET_TIME_TO_LOCK_AFTER_DIM_INTERVAL, 0);
            HandleResultCallback(Setting.TimeToLockAfterDimInterval, Convert.ToInt32(settingVal), new Error(Error.ErrorType.GetOptionFailed, "Could not get Time to Lock After Dim Interval"));
            return Task.FromResult((int)settingVal);
        }

        public Task<bool> GetWALEnabledWithExternalMonitor() {
            byte settingVal = WritePipeSyncAndGetResponse((byte)EVENT.HPD_GET_ALLOW_LEAVE_WITH_EXTERNAL_MONITOR, 0);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(settingVal), new Error(Error.ErrorType.GetOptionFailed, "Could not get WAL Enabled with external monitor"));
            bool settingIsOn = (settingVal == 1);
            return Task.FromResult(settingIsOn);
        }

        public Task<bool> GetWOAEnabledWithExternalMonitor() {
            byte settingVal = WritePipeSyncAndGetResponse((byte)EVENT.HPD_GET_ALLOW_APPROACH_WITH_EXTERNAL_MONITOR, 0);
            HandleResultCallback(Setting.EnabledWithExternalMonitor, Convert.ToBoolean(settingVal), new Error(Error.ErrorType.GetOptionFailed, "Could not get WOA with external monitor"));
            bool settingIsOn = (settingVal == 1);
            return Task.FromResult(settingIsOn);
        }


    }

    /// <summary>
    /// Request IDs are numbered consecutively from 100, so HPD_GET_WAL_ENABLED is 108 and
    /// HPD_GET_ALLOW_APPROACH_WITH_EXTERNAL_MONITOR is 113. Inserting a member shifts every later
    /// value sent over the pipe.
    /// </summary>
    internal enum EVENT : byte
    {
        HPD_WAL_ENABLE = 100,
        HPD_WAL_DISABLE,
        HPD_WOA_ENABLE,
        HPD_WOA_DISABLE,
        HPD_PRE_DIM_INTERVAL,
        HPD_TIME_TO_LOCK_AFTER_DIM_INTERVAL,
        HPD_ALLOW_LEAVE_WITH_EXTERNAL_MONITOR,
        HPD_ALLOW_APPROACH_WITH_EXTERNAL_MONITOR,
        HPD_GET_WAL_ENABLED,
        HPD_GET_WOA_ENABLED,
        HPD_GET_PRE_DIM_INTERVAL,
        HPD_GET_TIME_TO_LOCK_AFTER_DIM_INTERVAL,
        HPD_GET_ALLOW_LEAVE_WITH_EXTERNAL_MONITOR,
        HPD_GET_ALLOW_APPROACH_WITH_EXTERNAL_MONITOR
    };

    /// <summary>
    /// Status codes read from reply byte 2. HandleResultCallback treats anything other than OK (0)
    /// as a service error and reports only the number.
    /// </summary>
    internal enum PIPE_ERROR : byte
    {
        OK = 0,
        WINREG_READ_ERROR,
        WINREG_WRITE_ERROR,
        WRONG_INPUT_BUFFER_SIZE,
        OTHER_ERROR
    }
}
