// Stands in for EasyStorage (third-party XNA save library, not served): a device is the folder SaveDevice.SaveRoot,
// and each file is <SaveRoot>/<container>/<file>.
using System;
using System.IO;
using Microsoft.Xna.Framework;

namespace EasyStorage
{
    public delegate void FileAction(Stream Stream);

    public interface ISaveDevice
    {
        bool Save(string ContainerName, string FileName, FileAction SaveAction);
        bool Load(string ContainerName, string FileName, FileAction LoadAction);
        bool FileExists(string ContainerName, string FileName);
    }

    public enum SaveDeviceEventResponse
    {
        Nothing,
        Prompt,
        Force
    }

    public class SaveDeviceEventArgs : EventArgs
    {
        public SaveDeviceEventResponse Response { get; set; }
    }

    public abstract class SaveDevice : GameComponent, ISaveDevice
    {
        private bool fPrompted;

        public static string SaveRoot { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AstroMan");

        protected SaveDevice() : base(null)
        {
        }

        public bool HasValidStorageDevice { get; private set; }

        public event EventHandler DeviceSelected;
#pragma warning disable CS0067 // a folder is never cancelled or disconnected
        public event EventHandler<SaveDeviceEventArgs> DeviceSelectorCanceled;
        public event EventHandler<SaveDeviceEventArgs> DeviceDisconnected;
#pragma warning restore CS0067

        /// <summary>
        /// No device selector is shown in this stub, unlike EasyStorage, which opens the XNA
        /// storage selector; the next Update just marks the device valid and raises DeviceSelected.
        /// </summary>
        public void PromptForDevice()
        {
            fPrompted = true;
        }

        public override void Update(GameTime GameTime)
        {
            if (fPrompted)
            {
                fPrompted = false;
                HasValidStorageDevice = true;
                DeviceSelected?.Invoke(this, EventArgs.Empty);
            }
        }

        public void DisposeContainer()
        {
        }

        public bool Save(string ContainerName, string FileName, FileAction SaveAction)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(SaveRoot, ContainerName));
                using (FileStream Stream = new FileStream(Path.Combine(SaveRoot, ContainerName, FileName), FileMode.Create, FileAccess.Write))
                {
                    SaveAction(Stream);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Load(string ContainerName, string FileName, FileAction LoadAction)
        {
            try
            {
                using (FileStream Stream = new FileStream(Path.Combine(SaveRoot, ContainerName, FileName), FileMode.Open, FileAccess.Read))
                {
                    LoadAction(Stream);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool FileExists(string ContainerName, string FileName)
        {
            return File.Exists(Path.Combine(SaveRoot, ContainerName, FileName));
        }
    }

    public sealed class PlayerSaveDevice : SaveDevice
    {
        /// <summary>
        /// The player index is ignored in this stub, so all players share the one SaveRoot folder,
        /// unlike EasyStorage, which ties this device to that player's storage.
        /// </summary>
        public PlayerSaveDevice(PlayerIndex Player)
        {
        }
    }

    public sealed class SharedSaveDevice : SaveDevice
    {
    }
}
