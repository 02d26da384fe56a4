/*
 * Downloads a Java archive through the API into the launcher folder on a worker thread. It then
 * replaces the Java folder under RootDirectory with the archive's contents and closes with a
 * result telling whether java.exe is present.
 */
using CyneNex.Sources;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows;

namespace CyneNex.Windows
{
    /// <summary>
    /// Скачивает встроенную Java и распаковывает её в {RootDirectory}Java\;
    /// результат окна true, только если после этого есть Java\bin\java.exe
    /// </summary>
    public partial class InstallJava : Window
    {
        public InstallJava()
        {
            InitializeComponent();
        }

        void Accept(object sender, RoutedEventArgs e)
        {
            Buttons.IsEnabled = false;
            Progress.Visibility = Visibility.Visible;
            Message.Text = "Скачивание Java...";
            new Thread(() =>
            {
                string java = $"{Config.RootDirectory}Java\\";
                string archive = $"{Config.LauncherDirectory}java.zip";
                if (Config.APIHandler.DownloadApplication("YOUR_JAVA_UUID", "java.zip", Config.LauncherDirectory).Completed)
                {
                    try
                    {
                        // Deleted first because ExtractToDirectory throws when a file it would
                        // write already exists.
                        if (Directory.Exists(java))
                            Directory.Delete(java, true);
                        ZipFile.ExtractToDirectory(archive, java);
                        File.Delete(archive);
                    }
                    catch (Exception ex)
                    {
                        Logger.AddToLog(ex, "InstallJava.Accept()");
                    }
                }
                // DialogResult must be set on the UI thread, and setting it closes the dialog. The
                // result depends only on java.exe existing, so if the download fails an earlier
                // installation still counts as success.
                Dispatcher.Invoke(new Action(() => DialogResult = File.Exists($"{java}bin\\java.exe")));
            }).Start();
        }
    }
}
