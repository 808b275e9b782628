// Stand-in for EasyStorage, the XNA save-device library the game was written against (it is on no package
// registry). Only the members the game calls. There is no device selector to show: the device is ready on the
// first Update after PromptForDevice, and each container is a folder under the user's data directory
// (Euphoria/<container>/<file>), where the files are really written and read.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace EasyStorage
{
    public enum Language
    {
        English
    }

    public static class EasyStorageSettings
    {
        // The languages of the device selector's prompts; this stand-in shows none.
        public static void SetSupportedLanguages(params Language[] someLanguages)
        {
        }
    }

    public enum SaveDeviceEventResponse
    {
        Force
    }

    public class SaveDeviceEventArgs : EventArgs
    {
        public SaveDeviceEventResponse Response { get; set; }
    }

    public class FileActionCompletedEventArgs : EventArgs
    {
        public FileActionCompletedEventArgs(Exception aError, object aUserState)
        {
            Error = aError;
            UserState = aUserState;
        }

        public Exception Error { get; private set; }
        public object UserState { get; private set; }
    }

    public delegate void SaveCompletedEventHandler(object aSender, FileActionCompletedEventArgs aArgs);

    public abstract class SaveDevice : IGameComponent, IUpdateable
    {
        bool myIsPromptPending;

        /// <summary>
        /// Nothing in this stub raises these two events, so a test never sees a cancelled selector
        /// or a lost device; the library raises them when the player cancels the selector or the
        /// device goes away.
        /// </summary>
        public event EventHandler<SaveDeviceEventArgs> DeviceSelectorCanceled;
        public event EventHandler<SaveDeviceEventArgs> DeviceDisconnected;
        public event SaveCompletedEventHandler SaveCompleted;
        public event EventHandler<EventArgs> EnabledChanged;
        public event EventHandler<EventArgs> UpdateOrderChanged;

        public bool IsReady { get; private set; }
        public bool Enabled { get { return true; } }
        public int UpdateOrder { get { return 0; } }

        public virtual void Initialize()
        {
        }

        public void PromptForDevice()
        {
            myIsPromptPending = true;
        }

        public void Update(GameTime aGameTime)
        {
            if (myIsPromptPending)
            {
                myIsPromptPending = false;
                Directory.CreateDirectory(GetRootFolder());
                IsReady = true;
            }
        }

        public bool FileExists(string aContainerName, string aFileName)
        {
            return File.Exists(GetPath(aContainerName, aFileName));
        }

        public void Load(string aContainerName, string aFileName, Action<Stream> aLoadAction)
        {
            using (FileStream lStream = File.OpenRead(GetPath(aContainerName, aFileName)))
            {
                aLoadAction(lStream);
            }
        }

        // Saves at once, then reports through SaveCompleted as the asynchronous original does.
        public void SaveAsync(string aContainerName, string aFileName, Action<Stream> aSaveAction)
        {
            Exception lError = null;
            try
            {
                string lPath = GetPath(aContainerName, aFileName);
                Directory.CreateDirectory(Path.GetDirectoryName(lPath));
                using (FileStream lStream = File.Create(lPath))
                {
                    aSaveAction(lStream);
                }
            }
            catch (Exception lException)
            {
                lError = lException;
            }
            if (SaveCompleted != null)
            {
                SaveCompleted(this, new FileActionCompletedEventArgs(lError, null));
            }
        }

        static string GetRootFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Euphoria");
        }

        string GetPath(string aContainerName, string aFileName)
        {
            if (!IsReady)
            {
                throw new InvalidOperationException("The save device is not ready.");
            }
            return Path.Combine(GetRootFolder(), aContainerName, aFileName);
        }
    }

    // The save device shared by all players.
    public class SharedSaveDevice : SaveDevice
    {
    }
}
