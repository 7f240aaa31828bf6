/*
 * Renders the recorder's floating and settings windows offscreen to PNG files in a folder: the
 * floating window in the current theme and then in each named theme, and settings windows with
 * default settings, with microphone capture on, and with that window scrolled. Each window is laid
 * out and drawn from its Content without being shown, at double resolution.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelsaNor
{
    internal static class Diagnostics
    {
        internal static void RenderPreviews(string folder)
        {
            Directory.CreateDirectory(folder);
            // Explicit shutdown keeps the Application running while windows are created and
            // closed; Shutdown is called at the end.
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var floating = new MainWindow();
            Render(floating, Path.Combine(folder, "floating-window.png"), 356, 180);
            // Saved so the theme active before the loop is applied again afterwards.
            string selected = Theme.CurrentKey;
            foreach (string key in new[] { "White", "Sky", "Mint", "Lavender", "Navy" })
            {
                Theme.Apply(key);
                Render(floating, Path.Combine(folder, "floating-" + key + ".png"), 356, 180);
            }
            Theme.Apply(selected);
            var settings = new SettingsWindow(RecorderSettings.Load());
            Render(settings, Path.Combine(folder, "settings-window.png"), 446, 750);
            var withMicrophone = RecorderSettings.Load();
            withMicrophone.CaptureMicrophone = true;
            var scrolled = new SettingsWindow(withMicrophone);
            Render(scrolled, Path.Combine(folder, "settings-microphone.png"), 446, 750);
            // The cast throws unless the content is a DockPanel; every ScrollViewer child is
            // scrolled 430 units, and the next Render's layout pass applies the offset.
            var root = (DockPanel)scrolled.Content;
            foreach (object child in root.Children)
            {
                var scroller = child as ScrollViewer;
                if (scroller != null) scroller.ScrollToVerticalOffset(430);
            }
            Render(scrolled, Path.Combine(folder, "settings-microphone-scrolled.png"), 446, 750);
            scrolled.Close();
            settings.Close();
            floating.Close();
            application.Shutdown();
        }

        private static void Render(Window window, string output, double width, double height)
        {
            var root = (FrameworkElement)window.Content;
            root.Measure(new Size(width, height));
            root.Arrange(new Rect(0, 0, width, height));
            root.UpdateLayout();
            const double Scale = 2;
            // Twice the pixels at 192 DPI keeps the logical size unchanged: 356 by 180 gives a 712
            // by 360 image.
            var bitmap = new RenderTargetBitmap((int)(width * Scale), (int)(height * Scale), 96 * Scale, 96 * Scale, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(output)) encoder.Save(stream);
        }
    }
}
