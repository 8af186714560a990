/*
 * Exercises the framework's settings save path directly. An environment variable points storage at
 * a fresh temp folder, the static device state is reset to not chosen, and two menu-manager
 * updates choose a device. Settings then round-trip through UserSettings.xml, and a truncated file
 * is shown to leave the in-memory values alone until the next save replaces it.
 */
using System;
using System.IO;
using GameFramework;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OptionsSavedThroughTheSelectedDeviceAreLoadedBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "storage-" + Guid.NewGuid().ToString("N"));
            // A new folder for each run, so no earlier file can be found.
            Environment.SetEnvironmentVariable("XNA_STORAGE_ROOT", root);
            // Resets the static device state, so the menu manager goes through choosing a device
            // again even if another test already did.
            GameFrame.SaveDevice = null;
            GameFrame.SaveDeviceChosen = GameFrame.SaveDeviceStates.eSaveDeviceNotChosen;

            // The framework's menu manager shows the selector on one update and takes the device
            // (and loads any saved settings) on the next.
            FrameworkMenuManager menus = new FrameworkMenuManager();
            // With the intro flag cleared, the two updates below reach the device step.
            menus.mDisplayingIntro = false;
            menus.Update();
            menus.Update();
            Assert.NotNull(GameFrame.SaveDevice);

            GameFrame.GameSettings = new Settings();
            GameFrame.GameSettings.MusicVolume = 0.25f;
            GameFrame.GameSettings.RumbleOn = false;
            GameFrame.GameSettings.Save();
            // Exactly one file anywhere below the root, whatever folder the device chose under it.
            Assert.Single(Directory.GetFiles(root, "UserSettings.xml", SearchOption.AllDirectories));

            GameFrame.GameSettings = new Settings();
            // Load takes a ref so it can replace the instance; starting from a fresh Settings
            // shows the values came from disk.
            Settings.Load("UserSettings.xml", ref GameFrame.GameSettings);
            Assert.Equal(0.25f, GameFrame.GameSettings.MusicVolume);
            Assert.False(GameFrame.GameSettings.RumbleOn);

            // A damaged file keeps the settings in memory, and the next save replaces it.
            string saved = Directory.GetFiles(root, "UserSettings.xml", SearchOption.AllDirectories)[0];
            // Truncated XML that cannot be parsed.
            File.WriteAllText(saved, "<Settings><MusicVolume>");
            Settings.Load("UserSettings.xml", ref GameFrame.GameSettings);
            Assert.Equal(0.25f, GameFrame.GameSettings.MusicVolume);
            GameFrame.GameSettings.MusicVolume = 0.5f;
            GameFrame.GameSettings.Save();
            GameFrame.GameSettings = new Settings();
            Settings.Load("UserSettings.xml", ref GameFrame.GameSettings);
            Assert.Equal(0.5f, GameFrame.GameSettings.MusicVolume);
        }
    }
}
