/*
 * Tests that recorder settings survive a save-and-load round trip and that an unreadable settings
 * file falls back to defaults. Each test gets its own temporary folder through XDG_DATA_HOME, and
 * the tests expect Save and Load to use "7DaysRecorder/settings.xml" inside it.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace BelsaNor.Tests
{
    public sealed class RecorderSettingsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "belsanor-" + Guid.NewGuid().ToString("N"));

        public RecorderSettingsTests()
        {
            // Set before any Save or Load call; xUnit creates a new instance for each test, so
            // each test gets a fresh folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes the settings subfolder and file.
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            RecorderSettings saved = new RecorderSettings
            {
                SaveFolder = Path.Combine(_folder, "videos"), MonitorDeviceName = @"\\.\DISPLAY2", Resolution = "원본",
                FrameRate = 60, VideoBitrateMbps = 10, CaptureSystemAudio = false, CaptureMicrophone = true,
                MicrophoneDeviceId = "{0.0.1.00000000}.{mic}", MicrophoneVolume = 35, CaptureCursor = false,
                UseHardwareEncoding = false, ShowRecordingIndicator = false, ThemeName = "Navy"
            };
            saved.Save();
            Assert.True(File.Exists(Path.Combine(_folder, "7DaysRecorder", "settings.xml")));
            RecorderSettings loaded = RecorderSettings.Load();
            // Reflection compares every public property, so a newly added property is covered
            // without changing this test.
            foreach (PropertyInfo property in typeof(RecorderSettings).GetProperties())
                Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
        }

        [Fact]
        public void CorruptFileLoadsTheDefaults()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "7DaysRecorder"));
            // Truncated XML with a non-numeric FrameRate; Load must still return the default
            // values.
            File.WriteAllText(Path.Combine(_folder, "7DaysRecorder", "settings.xml"), "<RecorderSettings><FrameRate>sixty");
            RecorderSettings loaded = RecorderSettings.Load();
            Assert.Equal(30, loaded.FrameRate);
            Assert.Equal("1080p", loaded.Resolution);
            Assert.True(loaded.CaptureSystemAudio);
            Assert.Equal("White", loaded.ThemeName);
        }
    }
}
