/*
 * Drives a single-window WPF installer that unpacks an archive found in the working directory and
 * patches the result. The constructor checks that the expected archive, directories and patch
 * archive are present. The button then starts DoWork on a BackgroundWorker, which verifies the
 * archive's MD5 digest, extracts it, renames and moves folders, and applies the patch archive
 * through ImprovedExtractToDirectory. Every outcome is reported through Log, and each run ends in
 * SetIsDone, which turns the button into a Close button for the next click.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Unzipper
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Defaults to true. It is cleared while the background worker runs and restored when the
        /// worker completes.
        /// </summary>
        public static readonly DependencyProperty notInProgressProperty = DependencyProperty.Register("notInProgress", typeof(bool), typeof(MainWindow), new PropertyMetadata(true));
        public bool notInProgress { get => (bool) GetValue(notInProgressProperty); set => SetValue(notInProgressProperty, value); }
        
        /// <summary>
        /// Once true, the next button click shuts the application down instead of starting work.
        /// </summary>
        public static readonly DependencyProperty isDoneProperty = DependencyProperty.Register("isDone", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));
        public bool isDone { get => (bool) GetValue(isDoneProperty); set => SetValue(isDoneProperty, value); }
        
        public static readonly DependencyProperty LogTextProperty = DependencyProperty.Register("LogText", typeof(string), typeof(MainWindow), new PropertyMetadata(""));
        public string LogText { get => (string) GetValue(LogTextProperty); set => SetValue(LogTextProperty, value); }
        
        /// <summary>
        /// Starts as "Proceed" and is switched to "Close" by SetIsDone.
        /// </summary>
        public static readonly DependencyProperty ButtonTextProperty = DependencyProperty.Register("ButtonText", typeof(string), typeof(MainWindow), new PropertyMetadata("Proceed"));
        public string ButtonText { get => (string) GetValue(ButtonTextProperty); set => SetValue(ButtonTextProperty, value); }
        
        /// <summary>
        /// Chooses what ImprovedExtractToFile does when the target file already exists.
        /// </summary>
        public enum Overwrite { Always, IfNewer, Never }
        
        /// <summary>
        /// The archive is expected to contain a top-level folder with this name, which DoWork later
        /// renames to "sdk".
        /// </summary>
        const string SdkFileBaseName = "BT_SDK_v_4_1_1";
        const string SdkFileName     = SdkFileBaseName + ".zip";

        /// <summary>
        /// Expected 16-byte MD5 digest of SdkFileName, checked by VerifyFileAndMd5 before anything
        /// is extracted.
        /// </summary>
        byte[] SdkMd5Sum = { 0xff, 0x8e, 0x3f, 0xec, 0x2b, 0x00, 0x83, 0xfe, 0xd9, 0x4a, 0x4f, 0x27, 0x10, 0x7b, 0x89, 0x52 };
        public string tmpDirectory;

        public MainWindow()
        {
            // Set before InitializeComponent, so bindings created while the XAML loads resolve
            // against this window's dependency properties.
            DataContext = this;
            InitializeComponent();

            // Every path here is relative, so it resolves against the process's current working
            // directory. Each missing prerequisite marks the window done, and no extraction is
            // attempted.
            if (!File.Exists(SdkFileName))
            {
                Log(string.Format("Could not find '{0}'.", SdkFileName));
                SetIsDone();
                return;
            }
            Log(string.Format("Found '{0}'.", SdkFileName));

            if (!Directory.Exists("binaries"))
            {
                Log("Could not find 'binaries' directory.");
                SetIsDone();
                return;
            }

            if (!Directory.Exists("configurations"))
            {
                Log("Could not find 'configurations' directory.");
                SetIsDone();
                return;
            }

            if (!File.Exists("bluetooth_sdk_differences.zip"))
            {
                Log("Could not find 'bluetooth_sdk_differences.zip'.");
                SetIsDone();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (isDone)
            {
                Application.Current.Shutdown();
                return;
            }

            var backgroundWorker = new BackgroundWorker();
            // DoWork runs on a thread-pool thread, which is why Log and SetIsDone marshal their
            // updates back to the dispatcher.
            backgroundWorker.DoWork += (sender1, e1) => e1.Result = DoWork();
            // BackgroundWorker raises RunWorkerCompleted on the UI thread when started from it, so
            // the dependency property can be set directly here.
            backgroundWorker.RunWorkerCompleted += (sender1, e1) => {
                notInProgress = true;
            };
            notInProgress = false;
            backgroundWorker.RunWorkerAsync();
        }

        private void Log(string s)
        {
            // Dependency properties may only be set on the thread that owns the window. Queuing
            // the append through BeginInvoke lets the worker thread log without blocking, and
            // entries queued at the same priority keep their order.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => LogText = LogText + s + Environment.NewLine));
        }

        /// <summary>
        /// Returns true only so that each exit from DoWork can be written as "return SetIsDone()".
        /// Every path through DoWork ends here, so the button always becomes Close after a run.
        /// </summary>
        private bool SetIsDone()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                isDone = true;
                ButtonText = "Close";
            }));
            return true;
        }

        private bool DoWork()
        {
            try
            {
                // Throws when the file cannot be opened or the digest differs. Both cases are
                // reported through the same log line.
                VerifyFileAndMd5(SdkFileName, SdkMd5Sum);
            }
            catch (Exception e)
            {
                Log(string.Format("Integrity check of {0} failed. Error was '{1}'", SdkFileName, e.Message));
                return SetIsDone();
            }

            Log(string.Format("Integrity check of {0} ok.", SdkFileName));

            // Both "sdk" and the extracted folder name must be absent, so extraction does not
            // write into an existing tree and the later rename has a free target.
            if (Directory.Exists("sdk"))
            {
                Log("Bluetooth SDK directory 'sdk' already exists. Please remove.");
                return SetIsDone();
            }

            if (Directory.Exists(SdkFileBaseName))
            {
                Log(string.Format("Bluetooth SDK directory '{0}' already exists. Please remove.", SdkFileBaseName));
                return SetIsDone();
            }

            Log("Extracting Bluetooth SDK. This may take some time...");
            try
            {
                using (var archive = ZipFile.OpenRead(SdkFileName))
                    archive.ExtractToDirectory(".");
            }
            catch (Exception e)
            {
                Log(string.Format("Cannot extract Bluetooth SDK. Error was '{0}'", e.Message));
                return SetIsDone();
            }

            Log("Extraction of Bluetooth SDK ok.");

            try
            {
                // Succeeds only if the archive placed its contents under a folder named exactly
                // SdkFileBaseName.
                Directory.Move(SdkFileBaseName, "sdk");
            }
            catch (Exception e)
            {
                Log(string.Format("Could not rename SDK directory. Error was '{0}'", e.Message));
                return SetIsDone();
            }

            Log("Renamed SDK directory to 'sdk'.");

            // Directory.Move fails when the destination already exists, so any previous copy is
            // removed first.
            if (Directory.Exists("binaries/EasyStandalone"))
            {
                try
                {
                    new DirectoryInfo("binaries/EasyStandalone").Delete(true); //true means delete recursively.
                }
                catch (Exception e)
                {
                    Log(string.Format("Deleting existing directory 'binaries/EasyStandalone' failed. Error was '{0}'", e.Message));
                    return SetIsDone();
                }
            }


            try
            {
                Directory.Move("sdk/at_command/easy_standalone", "binaries/EasyStandalone");
            }
            catch (Exception e)
            {
                Log(string.Format("Could not move EasyStandalone directory. Error was '{0}'", e.Message));
                return SetIsDone();
            }

            Log("Moved EasyStandalone installer to 'binaries' directory.");

            try
            {
                // Applied last and with Overwrite.Always, so files from the patch archive replace
                // the ones just extracted into "sdk".
                using (var archive = ZipFile.OpenRead("bluetooth_sdk_differences.zip"))
                    ImprovedExtractToDirectory(archive, "sdk", Overwrite.Always);
            }
            catch (Exception e)
            {
                Log(string.Format("Cannot extract SDK differential package. Error was '{0}'", e.Message));
                return SetIsDone();
            }

            Log("Extracted differential SDK package.");
            Log("Everything ok.");
            return SetIsDone();
        }

        private void VerifyFileAndMd5( string FileName, byte[] ExpectedMd5Sum )
        {
            byte[] ComputedMd5Hash;
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(FileName))
                {
                    ComputedMd5Hash = md5.ComputeHash(stream);
                }
            }

            // Compares the two arrays element by element. Using == would compare references and
            // never match.
            if (!StructuralComparisons.StructuralEqualityComparer.Equals(ComputedMd5Hash, ExpectedMd5Sum))
            {
                throw new Exception("unexpected MD5 checksum");
            }
        }

        private ZipArchive FindZipInArchive(ZipArchive Archive, string ZipName)
        {
            foreach (var entry in Archive.Entries)
            {
                if (entry.FullName.Equals(ZipName, StringComparison.OrdinalIgnoreCase))
                {
                    return new ZipArchive(entry.Open());
                }
            }
            return null;
        }

        /// <summary>
        /// Extracts entries in archive order. An exception from any entry stops the loop and leaves
        /// the entries already written in place.
        /// </summary>
        public static void ImprovedExtractToDirectory(ZipArchive archive, string destinationDirectoryName, Overwrite overwriteMethod = Overwrite.IfNewer)
        {
            foreach (ZipArchiveEntry file in archive.Entries)
            {
                ImprovedExtractToFile(file, destinationDirectoryName, overwriteMethod);
            }
        }

        public static void ImprovedExtractToFile(ZipArchiveEntry file, string destinationPath, Overwrite overwriteMethod = Overwrite.IfNewer)
        {
            // An empty or null destination means the current directory. Example: with working
            // directory C:\w and destinationPath "sdk", the root becomes "C:\w\sdk\".
            string destinationRoot = Path.GetFullPath(string.IsNullOrEmpty(destinationPath) ? "." : destinationPath);
            // The trailing separator stops a sibling such as "C:\w\sdk2\..." from passing the
            // StartsWith prefix test against "C:\w\sdk".
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                destinationRoot += Path.DirectorySeparatorChar;
            }

            // Example: the entry "a/b.txt" resolves to "C:\w\sdk\a\b.txt" and is accepted. The
            // entry "../x.txt" resolves to "C:\w\x.txt" and throws.
            string fileDestinationPath = Path.GetFullPath(Path.Combine(destinationRoot, file.FullName));
            if (!fileDestinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("Entry '{0}' is outside of the target directory.", file.FullName));
            }

            string fileDestinationDir = Path.GetDirectoryName(fileDestinationPath);
            Directory.CreateDirectory(fileDestinationDir);

            // Directory entries have an empty Name because their FullName ends with a slash. For
            // them only the folder created above is wanted.
            if (string.IsNullOrEmpty(file.Name))
            {
                return;
            }

            switch (overwriteMethod)
            {
                case Overwrite.Always:
                    file.ExtractToFile(fileDestinationPath, true);
                    break;

                case Overwrite.IfNewer:
                    // Extracts when the file is missing, or when the local file's last write time
                    // is earlier than the entry's timestamp.
                    if (!File.Exists(fileDestinationPath) || File.GetLastWriteTime(fileDestinationPath) < file.LastWriteTime)
                    {
                        file.ExtractToFile(fileDestinationPath, true);
                    }
                    break;

                case Overwrite.Never:
                    if (!File.Exists(fileDestinationPath))
                    {
                        // Without the overwrite flag ExtractToFile throws if the file exists, but
                        // the check above leaves existing files untouched instead.
                        file.ExtractToFile(fileDestinationPath);
                    }
                    break;
            }
        }
    }

    public class ScrollingTextBox : TextBox
    {
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Set after base initialization so it overrides whatever the markup specified.
            this.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Moving the caret to the end and scrolling on every change keeps the most recently
            // appended log line in view.
            CaretIndex = Text.Length;
            this.ScrollToEnd();
        }
    }
}
