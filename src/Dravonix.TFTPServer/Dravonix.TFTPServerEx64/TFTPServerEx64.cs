/*
 * Exposes a TFTP server singleton to COM clients through a late-bound IDispatch interface. The
 * constructor sets up localization and logging, and then each method forwards to
 * TFTPServer.Instance. Changing the root directory goes through a remote object taken from that
 * instance, and the outcome is reported to the caller as a bool rather than an exception.
 */
using System;
using SolarWinds.Logging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using TranslationManager;

namespace TFTPServerEx64
{
    /// <summary>
    /// IDispatch-only binding means clients call members by these DispId numbers, so each number
    /// must stay stable and unique.
    /// </summary>
    [Guid("61F2E2BC-EDD1-43AA-9206-2B197B118FF4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface TFTPServerCOMExtensions
    {
        #region TFTP Dispatch ID values

        [DispId(1)]
        void Start();

        [DispId(2)]
        void Stop();

        [DispId(3)]
        int CheckPermision(int opCode, string ip);

        [DispId(4)]
        string GetRootDir();

        [DispId(8)]
        bool SetRootDir(string value);

        [DispId(5)]
        bool Started();

        [DispId(7)]
        bool GetTFTPTransmitOnly();

        [DispId(9)]
        bool GetTFTPReceiveOnly();

        #endregion
    }

    /// <summary>
    /// ClassInterfaceType.None keeps COM from generating a class interface, so only the members of
    /// the interface above are reachable, created by this ProgId.
    /// </summary>
    [Guid("4DB8C34B-95EA-46DA-A17E-B5EC47DC6DFD"),
        ClassInterface(ClassInterfaceType.None),
        ProgId("TFTPServerEx64")]
    public class TFTPServerEx : TFTPServerCOMExtensions
    {
        #region Fields

        public const string ConfigName = "TFTPServerEx64.dll.config";
        
        Log _Log;

        #endregion

        public TFTPServerEx()
        {
            //Initialize localization
            TranslationHelper.Initialize(TFTPServer.Constants.SWRootDirectoryLocalizationPath, "TFTPServerStringResources", "TFTPServerStringResources.TFTPServerStrings");
            TranslationHelper.ApplyLocalization();
            
            // The config is found next to the application base of the AppDomain, not the working
            // directory; if the file is absent, logging configuration is skipped.
            var configFullName = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ConfigName);
            if (File.Exists(configFullName))
            {
                // A failing configuration is swallowed, so a bad config never stops the COM object
                // from being created.
                try
                {
                    Log.Configure(configFullName);
                    Log.Configure(configFullName);
                }catch(Exception){}
            }
            _Log = new Log();
        }

        #region Public Methods

        public void Start()
        {
            TFTPServer.Instance.Start();
        }

        public void Stop()
        {
            TFTPServer.Instance.Stop();
        }

        public int CheckPermision(int opCode, string ip)
        {
            // The server's result is cast to int so it can cross the COM boundary.
            return (int)TFTPServer.Instance.CheckPermision(opCode, ip);
        }

        public string GetRootDir()
        {
            return TFTPServer.Instance.RootDir;
        }

        public bool SetRootDir(string value)
        {
            _Log.Info(String.Format("TFTP sevice: SetRootDir('{0}') function was invoked.", value));

            // A null result means no remote object was available; the method then logs a warning
            // and returns false.
            var remoteObject = TFTPServer.Instance.GetRemoteObject();

            if (remoteObject != null)
            {
                try
                {
                    remoteObject.RootDir = value;
                    // ApplySettings runs after the assignment so the new directory takes effect;
                    // the log then reads RootDir back from the remote object.
                    remoteObject.ApplySettings();
                    _Log.Info(String.Format("TFTP sevice: Current root directory set to: '{0}' successfully", remoteObject.RootDir));
                    return true;
                }
                catch (Exception ex)
                {
                    // Any error is logged and turned into a false return.
                    _Log.Warn(String.Format("Can't set root directory, because of following error occur: {0}", ex.Message));
                }
            }
            else
            {
                _Log.Warn("TFTP sevice: Can't create remote object.");
            }
            return false;
        }

        public bool Started()
        {
            return TFTPServer.Instance.Started;
        }

        public bool GetTFTPTransmitOnly()
        {
            return TFTPServer.Instance.TransmitOnly;
        }

        public bool GetTFTPReceiveOnly()
        {
            return TFTPServer.Instance.ReceiveOnly;
        }

        #endregion
    }
}
