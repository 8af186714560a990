/*
 * Keeps the user options and stores them as XML, using XmlSerializer, in a storage container on
 * GameFrame.SaveDevice. Save writes this instance. The static Load replaces the caller's reference
 * with a newly read instance and leaves it unchanged when the device is missing, the file does not
 * exist or reading fails. Both block on the container's wait handle while it opens. XmlSerializer
 * writes the public fields, so renaming one changes the file's contents.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;


namespace GameFramework
{
	public class Settings
	{
		//Options
		public string FileName = "UserSettings.xml";
		public string OnlineName = "Player";
		public int PreferredFullScreenWidth = 1280;
		public int PreferredFullScreenHeight = 720;
		public bool FirstRun = true;
		public bool RumbleOn = true;
		public float DefaultVolume = 1.0f;
		public float MusicVolume = 0.8f;
		public bool DisplayTutorials = true;
		public int CameraMode = 0;

		public enum Difficulty
		{
			eEasy,
			eHard
		}

		public void Save()
		{
			// Without a connected device, Save does nothing.
			if (GameFrame.SaveDevice != null && GameFrame.SaveDevice.IsConnected)
			{
                StorageContainer container = null;
                System.IO.Stream stream = null;
                try
                {
                    IAsyncResult result = GameFrame.SaveDevice.BeginOpenContainer("Flowrider", null, null);

                    // Blocks the calling thread until the container has opened.
                    result.AsyncWaitHandle.WaitOne();

                    container = GameFrame.SaveDevice.EndOpenContainer(result);

                    result.AsyncWaitHandle.Close();

                    // Open the file, creating it if necessary.
                    stream = container.CreateFile(FileName);

                    // Convert the object to XML data and put it in the stream.
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                    serializer.Serialize(stream, this);

                    // Close the file.
                    stream.Close();

                    // Dispose the container, to commit changes.
                    container.Dispose();
                }
                catch (System.Exception)
                {
                    // A failed write still closes the file and the container.
                    if (stream != null) stream.Close();
                    if (container != null) container.Dispose();
                }
            }
		}

        /// <summary>
        /// GameSettings is passed by ref so that the caller's field itself is replaced. When there
        /// is no device, an info dialog opens instead.
        /// </summary>
        public static void Load(string filename, ref Settings GameSettings)
        {
            StorageContainer container = null;
            System.IO.Stream stream = null;
            try
            {
                if (GameFrame.SaveDevice == null || !GameFrame.SaveDevice.IsConnected)
                {
                    GameFrame.BaseGame().FrameworkMenuMan.PopInfoDialog("Save Device Error");
                    return;
                }

                IAsyncResult result = GameFrame.SaveDevice.BeginOpenContainer("Flowrider", null, null);

                result.AsyncWaitHandle.WaitOne();

                container = GameFrame.SaveDevice.EndOpenContainer(result);

                result.AsyncWaitHandle.Close();

                // A missing file, as on a first run, keeps the settings that are already in place.
                if (!container.FileExists(filename))
                {
                    container.Dispose();
                    return;
                }

                // Open the existing file.
                stream = container.OpenFile(filename, System.IO.FileMode.Open);

                // Read the object back from the XML data in the stream.
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                GameSettings = (Settings)serializer.Deserialize(stream);
                // FileName is taken from the argument, so a later Save writes to that name
                // whatever value the file held.
                GameSettings.FileName = filename;

                // Close the file.
                stream.Close();

                // Dispose the container.
                container.Dispose();
            }
            catch (System.Exception)
            {
                // A failed read still closes the file and the container.
                if (stream != null) stream.Close();
                // Errors are swallowed, so the caller's settings stay unchanged.
                if (container != null) container.Dispose();
            }
        }
    }
}
