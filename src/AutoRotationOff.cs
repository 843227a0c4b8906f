/*
 * Turns automatic screen rotation off when an instance is created and can turn it back on later.
 * The constructor reads the current state and disables rotation only when it is plainly enabled,
 * remembering whether that call succeeded. RestoreRotation acts on that remembered flag, so it
 * re-enables rotation only when this instance switched it off, then logs the new state.
 */
using Torritix.GalveVex.Sdk.Common.Utilities.Logging.Models;
using System.Runtime.InteropServices;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using System;

namespace Torritix.GalveVex.Plugins
{
    public class AutoRotationOff
    {
        private IDtpLog _log;
        /// <summary>
        /// True only when the constructor found rotation enabled and SetAutoRotation(false)
        /// returned true; every other outcome leaves it false.
        /// </summary>
        private bool _needToRestoreRotation;

        /// <summary>
        /// Bit flags that can combine; AR_ENABLED is zero, meaning no flag is set. A docked laptop
        /// reports 0x40 | 0x80 = 0xC0, which does not equal AR_ENABLED and so is left alone.
        /// </summary>
        internal enum AR_STATE : uint
        {
            AR_ENABLED = 0x0,
            AR_DISABLED = 0x1,
            AR_SUPPRESSED = 0x2,
            AR_REMOTESESSION = 0x4,
            AR_MULTIMON = 0x8,
            AR_NOSENSOR = 0x10,
            AR_NOT_SUPPORTED = 0x20,
            AR_DOCKED = 0x40,
            AR_LAPTOP = 0x80
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Int32 GetLastError();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetAutoRotationState(out AR_STATE rotationState);

        [DllImport("user32.dll", EntryPoint = "#2507", SetLastError = true)]
        internal static extern bool SetAutoRotation([In] bool bEnable);

        private bool ToggleAutoRotation(bool onOff)
        {
            return SetAutoRotation(onOff);
        }
    
        public AutoRotationOff(IDtpLog log)
        {
            try
            {
                // Ensure any objects that may be null are not being referenced.
                if (log == null)
                {
                    throw new Exception("log instance should not be null in AutoRotationOff.");
                }
                _log = log;

                // Get the current status
                // The state is trusted only when the call returns true; any flag other than
                // enabled leaves rotation untouched.
                bool getStatus = GetAutoRotationState(out AR_STATE rotationState);
                // Read right after GetAutoRotationState so that no later P/Invoke call overwrites
                // the error it recorded.
                Int32 error = Marshal.GetLastWin32Error();
               
                _log.Debug($"GetAutoRotationState returns {getStatus} and current rotation state is {rotationState}. Last error code {error}");
               
                if (getStatus == true && rotationState == AR_STATE.AR_ENABLED)
                {
                    // toggle off and log the result
                    _needToRestoreRotation = ToggleAutoRotation(false);
                    _log.Error($"Is AutoRotation turned off {_needToRestoreRotation}");
                }
            }
            catch (Exception e)
            {
                // _log is still null when the null check itself threw, hence the null-conditional
                // call and the console copy.
                _log?.Error(e);
                Console.WriteLine(e.ToString());
            }
        }

        public void RestoreRotation()
        {
            try
            {
                // Does nothing when the constructor did not disable rotation, including when it
                // failed or threw.
                if (_needToRestoreRotation == true)
                {
                    ToggleAutoRotation(true);
                    bool getStatus = GetAutoRotationState(out AR_STATE rotationState);
                    Int32 error = Marshal.GetLastWin32Error();
                    _log.Debug($"GetAutoRotationState returns {getStatus} and current rotation state is {rotationState}. Last error code {error}");
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
            }
        }
    }

}
