/*
 * The program's start. With --render-previews <folder> it only renders the preview images through
 * Diagnostics, which makes its own Application; otherwise it runs the floating window until it
 * closes. Also holds the application log and the folder opener that the windows share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace BelsaNor {
    public sealed class App : Application {
        [STAThread]
        public static void Main(string[] args) {
            if (args.Length > 1 && args[0] == "--render-previews") { Diagnostics.RenderPreviews(args[1]); return; }
            var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(new MainWindow());
        }

        /// <summary>
        /// Appends one timestamped line to the log beside RecorderService's recording logs; IO and
        /// access errors are ignored, so logging never breaks the caller.
        /// </summary>
        internal static void Log(string message) {
            try {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7DaysRecorder", "logs");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "app.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal static void Log(Exception exception) { Log(exception.ToString()); }

        /// <summary>
        /// Creates the folder when it is missing and opens it in Explorer; its callers do not
        /// catch, so a failure is logged and shown here.
        /// </summary>
        internal static void OpenFolder(string folder) {
            try {
                Directory.CreateDirectory(folder);
                Process.Start("explorer.exe", "\"" + folder + "\"");
            } catch (Exception exception) {
                Log(exception);
                MessageBox.Show(exception.Message, "폴더를 열 수 없습니다", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
