/*
 * Packs a folder into one compressed package in COMPILE mode, or, when run normally, reads that
 * package from an embedded resource and installs it. In install mode Start checks for
 * administrator rights, reads the package header, and drives a wizard whose pages and validation
 * handlers depend on the header's license text and SQL flag. Once the wizard finishes,
 * Installation runs StartInstall on a background thread with a shared Params object. Meanwhile the
 * UI thread pumps messages so that ProgressDialog updates marshalled from the worker can run. The
 * worker can first make sure SQL Server Express is reachable, then extracts each file entry and
 * creates shortcuts to the last qualifying executable.
 */
namespace SellaNix
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Diagnostics;
    using System.Threading;
    using System.Security;
    using System.Security.Principal;
    using System.Runtime.InteropServices;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    using calrora;
    using ControlLib;

    public class Program
    {
        /// <summary>
        /// Shell folder identifier for the Start menu Programs folder shared by all users, passed
        /// to SHGetSpecialFolderPath in CreateShortcut.
        /// </summary>
        private const int CSIDL_COMMON_PROGRAMS = 23;

        [DllImport("shell32.dll", EntryPoint = "SHGetSpecialFolderPath")]
        private static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// License confirmation checkbox, kept as a field so wiz_ValidateWizard can check it again
        /// after the wizard finishes; it is placed on a page only when the package has license
        /// text.
        /// </summary>
        private CheckBox agree = new CheckBox();

        public Program()
        {
        }

        /// <summary>
        /// Copies input to output in 63000-byte chunks and returns once a read yields 0 bytes after
        /// an earlier read already did; the first empty read still makes a zero-length write. When
        /// prams is given, progress is total divided by size as a percentage, e.g. 28052844 bytes
        /// of 56105688 gives 50. Passing null prams, as the extraction path does, skips progress
        /// reporting, so title and size go unused.
        /// </summary>
        public static void CopyStream(Stream input, Stream output, Params prams, string title, long size)
        {
            byte[] buffer = new byte[63000];
            int total = 0;
            bool ended = false;
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read == 0 && ended)
                    return;
                if (read == 0)
                    ended = true;
                input.Flush();
                output.Write(buffer, 0, read);
                output.Flush();
                total += read;
                if (prams != null)
                    prams.pd.SetProgress((int)((double)total / size * 100d), title);
            }
        }

        /// <summary>
        /// Entry point. Failures while setting up visual styles are ignored, a SecurityException
        /// from Start is reported as a network-drive or roaming-profile problem, and any other
        /// exception is shown with its full text. STAThread is needed for Windows Forms dialogs
        /// such as FolderBrowserDialog.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(true);
            }
            catch (Exception)
            {
            }

            try
            {
                Program program = new Program();
                program.Start();
            }
            catch (SecurityException)
            {
                MessageBox.Show("This setup program cannot be run from a network drive or if you have a roaming profile. Please copy the setup program to a local drive and run it from there.", "Network Security", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in setup: " + ex.ToString());
            }
        }

        /// <summary>
        /// Saves a normal-window .lnk for exeName inside the install folder, then copies it to the
        /// all-users Programs folder and to the current user's desktop. An existing link at either
        /// target is deleted first, because File.Copy without overwrite fails when the target
        /// exists. Any failure is shown in a message box and does not stop the installation.
        /// </summary>
        private void CreateShortcut(string outputPath, string appName, string exeName)
        {
            try
            {
                string linkPath = Path.Combine(outputPath, appName + ".lnk");
                using (ShellLink link = new ShellLink())
                {
                    link.Target = exeName;
                    link.WorkingDirectory = Path.GetDirectoryName(exeName);
                    link.Description = appName;
                    link.DisplayMode = ShellLink.LinkDisplayMode.edmNormal;
                    link.Save(linkPath);
                }

                // Receives the folder path written by the native call.
                StringBuilder programsFolder = new StringBuilder(163840);
                SHGetSpecialFolderPath(IntPtr.Zero, programsFolder, CSIDL_COMMON_PROGRAMS, false);
                string target = Path.Combine(programsFolder.ToString(), appName + ".lnk");
                if (File.Exists(target))
                    File.Delete(target);
                File.Copy(linkPath, target);

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                target = Path.Combine(desktop, appName + ".lnk");
                if (File.Exists(target))
                    File.Delete(target);
                File.Copy(linkPath, target);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The shortcut could not be created: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Appends a timestamped entry to setup.log in the current working directory. Each entry is
        /// followed by an empty line, because the text already ends with CRLF before WriteLine adds
        /// its own. A write failure is shown in a message box rather than thrown.
        /// </summary>
        private void Log(string text)
        {
            try
            {
                StreamWriter writer = File.AppendText("setup.log");
                if (writer != null)
                {
                    writer.WriteLine(DateTime.Now.ToString() + ":  " + text + "\r\n");
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to write to log file: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one of two modes chosen by the command line. In install mode the embedded package
        /// header must be read before the wizard is built, because the license text and SQL flag
        /// decide which pages appear. The reader is then left positioned at the first file entry
        /// for the worker thread.
        /// </summary>
        private void Start()
        {
            Log("Starting installer");
            Assembly assembly = Assembly.GetExecutingAssembly();
            Log("Got executing assembly");

            string[] args = Environment.GetCommandLineArgs();
            // COMPILE mode: args[2] is the folder to pack and args[3] the application name, with
            // an optional fifth argument SQL. The package holds the name, the file count, the
            // license text (empty when license.txt is absent), the SQLX or NOSQLX marker, one
            // entry per file and a closing ENDOFSTREAM string. It is saved as installer.bin in the
            // current directory, and no UI is shown.
            if (args.Length > 1 && args[1] == "COMPILE")
            {
                string sourceFolder = args[2];
                string packageName = args[3];
                MemoryStream package = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(package);
                writer.Write(packageName);
                // This count must equal the number of entries WriteFilesForFolder writes, since
                // the installer reads exactly this many; both skip imageCache folders.
                int fileCount = GetFileCount(sourceFolder);
                writer.Write(fileCount);
                string licensePath = Path.Combine(sourceFolder, "license.txt");
                if (File.Exists(licensePath))
                    writer.Write(File.ReadAllText(licensePath));
                else
                    writer.Write("");
                if (args.Length > 4 && args[4] == "SQL")
                    writer.Write("SQLX");
                else
                    writer.Write("NOSQLX");
                WriteFilesForFolder("", sourceFolder, writer);
                writer.Write("ENDOFSTREAM");
                writer.Close();
                File.WriteAllBytes("installer.bin", package.ToArray());
                return;
            }

            Log("Checking for admin rights...");
            // Install mode requires administrator rights. Without them the user may relaunch this
            // executable with the runas verb, which asks Windows for elevation. Either way the
            // current instance exits, and a failed relaunch is only logged.
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            Log("Has admin rights? " + (isAdmin ? "Yes" : "No"));
            if (!isAdmin)
            {
                if (MessageBox.Show("This installation program requires administrator rights. Restart with administrator rights?", "Not Administrator", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    Log("Attempting to restart with elevated permissions...");
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.Verb = "runas";
                    startInfo.FileName = Application.ExecutablePath;
                    try
                    {
                        Process.Start(startInfo);
                    }
                    catch (Exception ex)
                    {
                        Log("Failed to restart: " + ex.ToString());
                    }
                    Application.Exit();
                    return;
                }
                else
                {
                    Log("User didn't want to restart");
                    Application.Exit();
                    return;
                }
            }

            Log("Reading installing binary resource");
            // The package is an embedded resource, looked up first by its bare name and then by
            // the name qualified with the SellaNix namespace.
            Stream resource = assembly.GetManifestResourceStream("installer.bin");
            if (resource == null)
                resource = assembly.GetManifestResourceStream("SellaNix.installer.bin");
            Log("Seeking begin");
            resource.Seek(0L, SeekOrigin.Begin);
            BinaryReader reader = new BinaryReader(resource);

            Log("Reading application data");
            // Header fields are read in the order COMPILE mode writes them; BinaryWriter strings
            // are length-prefixed, so each ReadString returns exactly one written string.
            string appName = reader.ReadString();
            int numFiles = reader.ReadInt32();
            string license = reader.ReadString();
            string sqlFlag = reader.ReadString();
            bool sql = false;
            // Only the exact SQLX marker enables the SQL Server step and its extra wizard pages;
            // any other value, including NOSQLX, leaves them out.
            if (sqlFlag == "SQLX")
            {
                sql = true;
                Log("SQL Server dependency");
            }
            else
            {
                Log("No SQL dependency");
            }

            Log("Creating wizard for " + appName);
            WizardCtl wizard = new WizardCtl();
            // wiz_ValidatePage recognises the License2 and PathSelection pages by name, so those
            // names must stay in step with the names passed to AddPage.
            wizard.ValidatePage += wiz_ValidatePage;
            Log("Initializing wizard");
            wizard.Init("Setup Wizard", null, "Standard:New");
            Log("Adding pages");

            wizard.AddPage("Welcome", "Welcome to " + appName + " Setup",
                "This is the installation program for " + appName + ".\r\n\r\nThe application will take you through the process of installing " + appName + " onto your computer. To continue click Next.",
                null, (string)null, false, null, -1);

            CheckBox firewall = new CheckBox();
            firewall.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            firewall.Text = "Yes, add a FireWall rule to let me use " + appName + " from my browser.";
            firewall.Checked = true;
            // The SQL and Firewall pages are added only for packages built with the SQL flag; the
            // firewall checkbox starts checked and is shown on the Firewall page.
            if (sql)
            {
                wizard.AddPage("SQL", "Microsoft SQL Server", appName + " uses Microsoft SQL Server for storing data. If not already installed, this setup program will download and install Microsoft SQL Server Express 2005, which is freely available from Microsoft and is suitable for installing on workstations. If it is already installed then no additional action will be taken. If you wish to install SQL Server Express manually, then do so prior to running this setup program.", null, (string)null, false, null, -1);
                wizard.AddPage("Firewall", "Firewall Settings", "Because " + appName + " is a browser-based application, the Windows Firewall may display a warning. The installer can add a rule to the FireWall allowing the application to run. ", firewall, (string)null, true, true, -1);
            }

            // An empty license string, written when license.txt was absent, skips both license
            // pages and the wizard-level check in wiz_ValidateWizard.
            if (license != "")
            {
                Log("Reading and adding license");
                TextBox licenseBox = new TextBox();
                licenseBox.Multiline = true;
                licenseBox.Height = wizard.Height - 200;
                licenseBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                licenseBox.WordWrap = true;
                licenseBox.ScrollBars = ScrollBars.Vertical;
                licenseBox.ReadOnly = true;
                licenseBox.SelectionLength = 1;
                licenseBox.SelectionLength = 0;
                licenseBox.Text = license;
                licenseBox.CreateControl();
                wizard.Controls.Add(licenseBox);
                wizard.AddPage("License", appName + " License", "Please read the license agreement below before installing this software.", licenseBox, (string)null, false, null, -1);

                agree.Text = "Yes, I have read, fully understand and accept the license agreement";
                Log("Creating license control");
                agree.CreateControl();
                wizard.Controls.Add(agree);
                // The License2 page carries the agree checkbox, which wiz_ValidatePage casts back
                // from page.Control.
                wizard.AddPage("License2", appName + " License", "Please confirm below that you have read, understood and fully accept the license agreement for the software you are about to install.", agree, (string)null, false, null, -1);
                wizard.ValidateWizard += wiz_ValidateWizard;
            }

            Log("Creating path selector");
            TextBoxEllipsesCtl pathBox = new TextBoxEllipsesCtl();
            pathBox.EllipsesClicked += tb_EllipsesClicked;
            pathBox.Name = "Path";
            // hidden before CreateControl, so that the wizard creates it inside itself on its page
            pathBox.Visible = false;
            pathBox.CreateControl();
            wizard.Controls.Add(pathBox);
            // The default target is a folder named after the application under Program Files, e.g.
            // Program Files\App for an application named App.
            string defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), appName);
            Log("Default path is " + defaultPath);
            pathBox.Text = defaultPath;
            // The path box is this page's control, so wiz_ValidatePage can cast it back and create
            // the folder if needed; Installation later reads its text as the install root.
            wizard.AddPage("PathSelection", "Installation Folder", "Please confirm or modify the path to the folder where you would like the " + appName + " files to be installed.", pathBox, (string)null, true, null, -1);

            string exeFile = null;
            Log("Starting wizard for " + appName);
            // Only an OK result installs. Installation blocks this thread until the worker
            // finishes and returns the installed executable's path or null. The success message
            // and the launch of that executable happen only when it is non-null.
            if (wizard.Start(null) == DialogResult.OK)
            {
                Log("Done with wizard for " + appName);
                wizard.Close();
                Log("Showing progress dialog");
                ProgressDialog progress = new ProgressDialog();
                progress.Text = appName + " Installer";
                progress.Show();
                progress.SetProgress(0, "Please wait...");
                Log("Starting installation");
                Log("Code:" + pathBox.ToString() + " pd:" + progress.ToString());
                exeFile = Installation(reader, appName, numFiles, pathBox, exeFile, sql, progress);
                progress.Close();
                if (exeFile != null)
                {
                    Log("Finished installation");
                    MessageBox.Show("The installation of " + appName + " was successfull", "Done!", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    try
                    {
                        Log("Running dbFramework");
                        Process.Start(exeFile);
                    }
                    catch (Exception ex)
                    {
                        Log("Error running: " + ex.Message);
                    }
                }
            }
            else
            {
                Log("Installation aborted");
                MessageBox.Show(wizard, "The installation of " + appName + " was aborted", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Counts files recursively, skipping any subfolder named imageCache at any depth. E.g. a
        /// root with 3 files, a bin folder with 2 and an imageCache folder with 5 gives 5.
        /// </summary>
        private int GetFileCount(string path)
        {
            int count = Directory.GetFiles(path).Length;
            foreach (string directory in Directory.GetDirectories(path))
            {
                if (Path.GetFileName(directory) != "imageCache")
                    count += GetFileCount(directory);
            }
            return count;
        }

        /// <summary>
        /// Writes every file under path depth-first, files before subfolders, each named relative
        /// to the packed root with backslash separators. For example, a.txt at the root stays
        /// a.txt, and y.dll in bin\sub becomes bin\sub\y.dll. Folders named imageCache are skipped,
        /// matching GetFileCount.
        /// </summary>
        private static void WriteFilesForFolder(string prefix, string path, BinaryWriter writer)
        {
            foreach (string file in Directory.GetFiles(path))
            {
                string name = Path.GetFileName(file);
                WriteFile(writer, prefix == "" ? name : prefix + "\\" + name, file);
            }
            foreach (string directory in Directory.GetDirectories(path))
            {
                string name = Path.GetFileName(directory);
                if (name != "imageCache")
                    WriteFilesForFolder(prefix == "" ? name : prefix + "\\" + name, directory, writer);
            }
        }

        /// <summary>
        /// Writes one package entry: the FILE marker, the relative name, the original length, the
        /// compressed length, then the GZip-compressed bytes. The gzip stream is closed before the
        /// bytes are taken so its final block is flushed; MemoryStream.ToArray still works after
        /// that close.
        /// </summary>
        private static void WriteFile(BinaryWriter writer, string name, string file)
        {
            writer.Write("FILE");
            writer.Write(name);
            MemoryStream compressed = new MemoryStream();
            GZipStream zip = new GZipStream(compressed, CompressionMode.Compress, false);
            writer.Flush();
            byte[] data = File.ReadAllBytes(file);
            writer.Write((long)data.Length);
            zip.Write(data, 0, data.Length);
            zip.Close();
            long compressedLength = compressed.ToArray().Length;
            // BinaryWriter.Write(byte[]) writes raw bytes with no length prefix, so this explicit
            // length tells the reader how many bytes to take.
            writer.Write(compressedLength);
            writer.Write(compressed.ToArray());
            writer.Flush();
            compressed.Close();
        }

        /// <summary>
        /// Runs StartInstall on a background thread and blocks the UI thread until the worker
        /// signals State. The exeFile argument is only the starting value copied into Params; the
        /// result comes from the worker, which replaces it with each qualifying executable it
        /// installs.
        /// </summary>
        private string Installation(BinaryReader reader, string appName, int numFiles, TextBoxEllipsesCtl tb, string exeFile, bool sql, ProgressDialog pd)
        {
            Log("Starting installation: initializing");
            string folder = tb.Text;
            Log("Creating thread for installer");
            Thread thread = new Thread(new ParameterizedThreadStart(StartInstall));
            // A background thread does not keep the process alive once the UI side exits.
            thread.IsBackground = true;
            Log("Copying parameters to install thread");
            Params prams = new Params();
            prams.reader = reader;
            prams.appName = appName;
            prams.numFiles = numFiles;
            prams.folder = folder;
            prams.exeFile = exeFile;
            prams.Program = this;
            prams.pd = pd;
            prams.SQL = sql;
            prams.State = new ManualResetEvent(false);
            Log("Spawning thread");
            thread.Start(prams);
            // Polling every 250 ms with DoEvents keeps the progress dialog painting. It also lets
            // the worker's SetProgress calls, which go through Control.Invoke, run on this thread;
            // waiting without pumping messages would leave the worker stuck inside Invoke.
            while (!prams.State.WaitOne(250, false))
            {
                Application.DoEvents();
                if (prams.Cancelled || prams.Error)
                {
                    MessageBox.Show(prams.ErrorMessage);
                    Application.Exit();
                }
            }
            // On error the result is cleared and the application is asked to exit, so Start does
            // not report success.
            if (prams.Error)
            {
                prams.exeFile = null;
                MessageBox.Show("Error installing " + appName + ": " + prams.ErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Application.Exit();
            }
            return prams.exeFile;
        }

        /// <summary>
        /// Worker-thread body. It reads numFiles entries from the shared reader, which Start left
        /// just past the header, and reports progress through ProgressDialog.SetProgress. Every
        /// exception, including the one SetProgress raises after Cancel, ends the work and becomes
        /// Error and ErrorMessage. State is therefore set in every case and the UI loop always
        /// returns.
        /// </summary>
        public void StartInstall(object oprams)
        {
            Params prams = (Params)oprams;
            try
            {
                if (prams.SQL)
                {
                    Log("Requesting installation of SQL Server...");
                    InstallSqlServer(prams);
                }

                Log("Starting file copy of: " + prams.numFiles.ToString() + " files");
                for (int index = 0; index < prams.numFiles; index++)
                {
                    try
                    {
                        Log("File: #" + index.ToString());
                        Log("Setting progress");
                        // Progress counts entries finished before this one: index 5 of 20 shows
                        // 25%, and the last of 20 shows 95%.
                        prams.pd.SetProgress((int)((double)index / prams.numFiles * 100d), "Copying application files...");
                        Log("Reading header");
                        string header = prams.reader.ReadString();
                        if (header != "FILE")
                            throw new ApplicationException("File corrupt");
                        Log("Reading filename");
                        string fileName = prams.reader.ReadString();
                        Log("File is " + fileName);
                        long fileSize = prams.reader.ReadInt64();
                        long compressedSize = prams.reader.ReadInt64();
                        // The compressed size is capped at 164 MiB (171966464 bytes), which also
                        // keeps the cast to int for ReadBytes in range.
                        if (compressedSize > 171966464L)
                            throw new ApplicationException("File corrupt (164mb exceeded)");
                        Log("File size is " + fileSize.ToString());
                        byte[] compressed = prams.reader.ReadBytes((int)compressedSize);
                        Log("Allocating buffer");
                        MemoryStream compressedStream = new MemoryStream(compressed);
                        Log("Creating zip stream");
                        // The entry is decompressed fully into memory, and its length must equal
                        // the recorded original size or the package is rejected.
                        GZipStream zip = new GZipStream(compressedStream, CompressionMode.Decompress, true);
                        zip.Flush();
                        MemoryStream content = new MemoryStream();
                        Log("Extracting to memory...");
                        CopyStream(zip, content, null, null, 0L);
                        zip.Close();
                        Log("Done copying stream");
                        content.Seek(0L, SeekOrigin.Begin);
                        if (content.ToArray().Length != fileSize)
                            throw new ApplicationException("Installation appears to be corrupt");

                        string folder = prams.folder;
                        // Backslash-separated names are rebuilt under the install folder:
                        // bin\sub\y.dll creates folder\bin and folder\bin\sub as needed and writes
                        // y.dll there.
                        string[] parts = fileName.Split('\\');
                        if (parts.Length > 1)
                        {
                            for (int part = 0; part < parts.Length - 1; part++)
                            {
                                folder = Path.Combine(folder, parts[part]);
                                if (!Directory.Exists(folder))
                                    Directory.CreateDirectory(folder);
                            }
                            fileName = parts[parts.Length - 1];
                        }

                        string target = Path.Combine(folder, fileName);
                        Log("Write file to " + target);
                        // imageCache folders are never packed, so an empty one is made in the
                        // install root; the check runs for every entry but creates it only once.
                        if (!Directory.Exists(Path.Combine(prams.folder, "imageCache")))
                        {
                            Log("Creating imageCache folder");
                            Directory.CreateDirectory(Path.Combine(prams.folder, "imageCache"));
                        }
                        try
                        {
                            Log("Write bytes to file");
                            File.WriteAllBytes(target, content.ToArray());
                        }
                        catch (Exception ex)
                        {
                            // Write failures are rethrown with the target path so the error
                            // message names the file.
                            throw new ApplicationException("Unable to write to the file: " + target + " (" + ex.Message + ").");
                        }

                        Log("Checking for executable");
                        // Any .exe whose name lacks UNINSTALL, compared case-insensitively through
                        // ToUpper, becomes the result. A later match replaces an earlier one, so
                        // the last such file in package order wins.
                        if (fileName.ToUpper().EndsWith(".EXE") && !fileName.ToUpper().Contains("UNINSTALL"))
                        {
                            Log("Found executable: " + target);
                            prams.exeFile = target;
                        }
                        Log("Closing zip stream");
                        zip.Close();
                    }
                    catch (Exception ex)
                    {
                        // Logged here with the full stack trace, then rethrown to the outer catch
                        // that sets the error flag.
                        Log("Error copying files: " + ex.ToString());
                        throw;
                    }
                }

                Log("Creating shortcut...");
                // Shortcuts are made only when an executable was found; without one Installation
                // returns null and Start shows no success message.
                if (prams.exeFile != null)
                    CreateShortcut(prams.folder, prams.appName, prams.exeFile);
            }
            catch (Exception ex)
            {
                prams.ErrorMessage = "Unable to install: " + ex.Message;
                prams.Error = true;
            }
            // Signalled after both success and error, releasing the wait loop in Installation.
            prams.State.Set();
        }

        /// <summary>
        /// Makes sure a SQLEXPRESS instance accepts a Windows-authenticated connection. Each pass
        /// starts the service with net start and tries to open a connection. On the first failure
        /// it downloads and silently runs the setup, deletes the setup file and loops again; a
        /// second failure throws. So there is at most one download and two connection tests.
        /// </summary>
        private void InstallSqlServer(Params prams)
        {
            try
            {
                bool retried = false;
                while (true)
                {
                    Log("Looking for SQL Server...");
                    prams.pd.SetProgress(10, "Looking for SQL Server...");
                    Log("Running net start on SQLEXPRESS...");
                    Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "net.exe"), "start \"SQL Server (SQLEXPRESS)\"");
                    Log("Trying to connect to SQL Server...");
                    bool failed = false;
                    // Only a SqlException counts as not found; other exceptions reach the outer
                    // catch, which wraps every error's message in a new ApplicationException.
                    prams.pd.SetProgress(25, "Testing SQL Server Express connection...");
                    using (SqlConnection connection = new SqlConnection("Server=(local)\\SQLEXPRESS;Trusted_Connection=True"))
                    {
                        try
                        {
                            Log("Opening");
                            connection.Open();
                        }
                        catch (SqlException ex)
                        {
                            Log("Error opening: " + ex.ToString());
                            failed = true;
                        }
                    }
                    if (!failed)
                        break;

                    if (retried)
                    {
                        Log("Second try, cannot find SQL Server");
                        throw new ApplicationException("Sorry, the setup program could not find and was unable to install SQL Server Express 2005 automatically. Please try to install SQL Server Express manually and try this setup application again. Ensure that Windows Authentication is enabled when installing SQL Server Express.");
                    }

                    Log("Try and download SQL Server");
                    string setupFile = DownloadSqlServer(prams);
                    Log("Done with SQL Server download");
                    prams.pd.SetProgress(50, "Installing SQL Server 2005 Expresss... (this may take several minutes)");
                    Log("Running SQL Server with -q /norebootchk /qn reboot=ReallySuppress addlocal=all instancename=SQLEXPRESS SQLAUTOSTART=1 skuupgrade=1");
                    // The silent setup asks for a SQLEXPRESS instance that starts automatically,
                    // matching the name used by net start and the connection string. Its exit code
                    // is not examined, because the next connection test decides whether it worked.
                    Run(setupFile, "-q /norebootchk /qn reboot=ReallySuppress addlocal=all instancename=SQLEXPRESS SQLAUTOSTART=1 skuupgrade=1");
                    Log("Done installing");
                    prams.pd.SetProgress(75, "Finished Installing SQL Server 2005 Expresss!");
                    Log("Try to connect again...");
                    retried = true;
                    Log("Delete temporary file");
                    File.Delete(setupFile);
                }
                Log("SQL Server detected and all good.");
                prams.pd.SetProgress(50, "SQL Server detected.");
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to install SQL Server: " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads the SQL Server Express setup to a temporary .exe and returns its path.
        /// GetTempFileName creates an empty file, which is deleted so that the .exe-named path can
        /// be used instead. The .exe extension lets Run start the file as a program through the
        /// shell.
        /// </summary>
        private string DownloadSqlServer(Params prams)
        {
            string tempFile = null;
            FileStream output = null;
            WebResponse response = null;
            try
            {
                Log("Getting temp filename");
                tempFile = Path.GetTempFileName();
                File.Delete(tempFile);
                tempFile = Path.ChangeExtension(tempFile, ".exe");
                Log("Temp file is " + tempFile + ". Creating file.");
                output = File.Create(tempFile);
                Log("Connecting to downloads.example/SQLEXPR.EXE");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.downloads.example/SQLEXPR.EXE");
                // The timeout is 300000 ms, five minutes. A null Proxy makes the request connect
                // directly, and the current Windows credentials are sent if the server asks.
                request.Timeout = 300000;
                request.CookieContainer = new CookieContainer();
                request.Proxy = null;
                request.UseDefaultCredentials = true;
                Log("Getting response stream");
                response = request.GetResponse();
                Log("Copying stream");
                // CopyStream uses the fixed byte count 56105688 as the total when working out the
                // percentage.
                CopyStream(response.GetResponseStream(), output, prams, "Downloading SQL Server Express... (this may take a few minutes)", 56105688L);
                Log("Closing stream");
                output.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                if (output != null)
                    output.Close();
                if (response != null)
                    response.Close();
                if (tempFile != null)
                    File.Delete(tempFile);
                throw new ApplicationException("Unable to download SQL Server Express: " + ex.Message + ". Please install Microsoft SQL Server Express manually and try the setup program again.");
            }
            return tempFile;
        }

        /// <summary>
        /// Starts app through the shell with a hidden window and blocks the calling thread, here
        /// the worker, until it exits; returns the exit code, which the callers here ignore.
        /// </summary>
        private int Run(string app, string args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = app;
            startInfo.Arguments = args;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = true;
            Process process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Validates single wizard pages by name; pages other than License2 and PathSelection
        /// always pass. License2 is rejected until its checkbox is ticked. An existing install
        /// folder passes, while a missing one must be created here, with the user's consent, before
        /// the page passes.
        /// </summary>
        private bool wiz_ValidatePage(WizardCtl sender, WizardCtl.WizardPage page)
        {
            if (page.Name == "License2")
            {
                CheckBox check = (CheckBox)page.Control;
                if (!check.Checked)
                {
                    MessageBox.Show(sender, "Please confirm whether you have read, understood and accept the license agreement. If you do not accept the license agreement, then click Cancel on the installation wizard.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }

            if (page.Name == "PathSelection")
            {
                TextBoxEllipsesCtl pathBox = (TextBoxEllipsesCtl)page.Control;
                if (!Directory.Exists(pathBox.Text))
                {
                    if (MessageBox.Show(sender, "The directory '" + pathBox.Text + "' does not exist. Do you want to create this directory?", "Create Folder?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                        return false;

                    try
                    {
                        Directory.CreateDirectory(pathBox.Text);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(sender, "Unable to create the folder: " + pathBox.Text + " (" + ex.Message + ")", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Wizard-level check, subscribed only when a license page exists: an unticked agree box
        /// sets IsValid to false on the sending wizard.
        /// </summary>
        private void wiz_ValidateWizard(object sender, EventArgs e)
        {
            if (!agree.Checked)
            {
                MessageBox.Show((IWin32Window)sender, "This software is provided for your use under a license agreement. You must accept the license agreement before the software can be installed", "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                ((WizardCtl)sender).IsValid = false;
            }
        }

        /// <summary>
        /// Opens a folder picker starting at the current path and copies the chosen folder back
        /// only when the user confirms.
        /// </summary>
        private static void tb_EllipsesClicked(object sender, EventArgs e)
        {
            TextBoxEllipsesCtl pathBox = (TextBoxEllipsesCtl)sender;
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.SelectedPath = pathBox.Text;
            dialog.Description = "Please select a new folder to install the application";
            if (dialog.ShowDialog() == DialogResult.OK)
                pathBox.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// State shared between the UI thread and the install worker. The UI thread fills in the
        /// inputs before starting the thread. The worker sets exeFile, Error and ErrorMessage and
        /// then signals State, after which the UI thread reads them.
        /// </summary>
        public class Params
        {
            public Program Program;
            public BinaryReader reader;
            public string appName;
            public int numFiles;
            public string folder;
            public string exeFile;
            public ProgressDialog pd;
            public ManualResetEvent State;
            public bool Error = false;
            public string ErrorMessage = null;
            public bool Cancelled = false;
            public bool SQL = false;

            public Params()
            {
            }
        }
    }
}
