/*
 * Tests the SellaNix packager and installer end to end. Compile runs the packager as a separate
 * mono process that writes installer.bin, and Install feeds that package to StartInstall with HOME
 * and XDG variables pointed into temp folders. The package is read back by hand field by field,
 * and the shortcuts are parsed back with ReadLink. The private wizard handlers are reached through
 * reflection, and their message boxes are answered by Ui.AnswerMessageBoxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using calrora;
using ControlLib;
using SellaNix;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Makes a fresh temp root and writes each named file, creating parent folders, with the
        /// content "content of &lt;name&gt;", so a copied file can be checked by its text. With no
        /// names the path is returned but the folder is not created.
        /// </summary>
        internal static string MakeFolder(params string[] files)
        {
            string root = Path.Combine(Path.GetTempPath(), "sellanix-" + Guid.NewGuid().ToString("N"));
            foreach (string file in files)
            {
                string path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "content of " + file);
            }
            return root;
        }

        // Runs the packager as a user does: mono SellaNix.exe COMPILE <folder> <name> [SQL].
        internal static string Compile(string source, string name, bool sql)
        {
            // MakeFolder with no files creates nothing, hence the explicit CreateDirectory. This
            // folder is the working directory where the packager writes setup.log and
            // installer.bin.
            string work = MakeFolder();
            Directory.CreateDirectory(work);
            // The assembly path, source and name are quoted so that names with spaces, such as "My
            // App", arrive as single arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(SellaNix.Program).Assembly.Location + "\" COMPILE \"" + source + "\" \"" + name + "\"" + (sql ? " SQL" : ""));
            info.WorkingDirectory = work;
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                // Waits at most 60 seconds and requires exit code 0.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            Assert.True(File.Exists(Path.Combine(work, "setup.log")));
            return Path.Combine(work, "installer.bin");
        }

        [Fact]
        public void CompileWritesThePackageInProgramOrder()
        {
            string source = MakeFolder("license.txt", "a.txt", "sub/b.txt");
            string package = Compile(source, "My App", true);

            using (BinaryReader reader = new BinaryReader(File.OpenRead(package)))
            {
                // Expected layout: app name, file count, the license text, then a marker string
                // ("SQLX" when SQL is given). Each file follows as "FILE", relative name,
                // uncompressed length, compressed length and GZip data, and the stream ends with
                // "ENDOFSTREAM". license.txt is both inlined and counted among the 3 files.
                Assert.Equal("My App", reader.ReadString());
                Assert.Equal(3, reader.ReadInt32());
                Assert.Equal("content of license.txt", reader.ReadString());
                Assert.Equal("SQLX", reader.ReadString());
                string[] names = new string[3];
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal("FILE", reader.ReadString());
                    names[i] = reader.ReadString();
                    long size = reader.ReadInt64();
                    byte[] data = reader.ReadBytes((int)reader.ReadInt64());
                    MemoryStream content = new MemoryStream();
                    new GZipStream(new MemoryStream(data), CompressionMode.Decompress).CopyTo(content);
                    // Names are stored with backslashes, so sub\b.txt is turned back into
                    // sub/b.txt to rebuild the expected content.
                    Assert.Equal("content of " + names[i].Replace('\\', '/'), System.Text.Encoding.UTF8.GetString(content.ToArray()));
                    Assert.Equal(size, content.Length);
                }
                // Sorting before the comparison makes the check hold whatever order the files were
                // written in.
                Array.Sort(names, StringComparer.Ordinal);
                Assert.Equal(new[] { "a.txt", "license.txt", "sub\\b.txt" }, names);
                Assert.Equal("ENDOFSTREAM", reader.ReadString());
            }
        }

        // Reads the package as Start does, then installs it into folder with StartInstall, with HOME
        // pointed at home (Mono reads the desktop folder from XDG_DESKTOP_DIR before HOME).
        private static Program.Params Install(string package, string folder, string home, bool fails = false)
        {
            // Clearing XDG_DATA_HOME puts the applications folder under home/.local/share, and
            // XDG_DESKTOP_DIR puts the desktop under home. These process-wide variables stay set
            // after the call.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(home, "Desktop"));
            Program.Params prams = new Program.Params();
            prams.reader = new BinaryReader(File.OpenRead(package));
            // Reads the header as the package test does: name and count, then skips the license
            // text and marker so the reader stands at the first FILE record.
            prams.appName = prams.reader.ReadString();
            prams.numFiles = prams.reader.ReadInt32();
            prams.reader.ReadString();
            prams.reader.ReadString();
            prams.folder = folder;
            // Reading Handle makes the progress dialog create its window before StartInstall runs.
            prams.pd = new ProgressDialog();
            Assert.NotEqual(IntPtr.Zero, prams.pd.Handle);
            prams.State = new ManualResetEvent(false);
            // Every message box is answered OK and none may appear. The reader is disposed once
            // StartInstall returns.
            using (prams.reader)
                Assert.Empty(Ui.AnswerMessageBoxes(true, () => new Program().StartInstall(prams)));
            // State must already be signaled when StartInstall returns, whether the install failed
            // or not.
            Assert.True(prams.State.WaitOne(0));
            // Error must match the expected outcome, and ErrorMessage is shown if it does not.
            Assert.True(prams.Error == fails, prams.ErrorMessage);
            return prams;
        }

        /// <summary>
        /// Reads a .lnk as ShellLink writes it: header size 0x4C, class ID and flags, 24 bytes in
        /// all. It then skips the rest of the 76-byte header and reads three UTF-16 strings, each
        /// prefixed with its length in characters: description, target and working directory.
        /// </summary>
        private static string[] ReadLink(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                Assert.Equal(0x4C, reader.ReadInt32());
                Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(reader.ReadBytes(16)));
                Assert.Equal(0x04 | 0x08 | 0x10 | 0x80, reader.ReadInt32());
                reader.ReadBytes(76 - 24);
                string[] strings = new string[3];
                for (int i = 0; i < 3; i++)
                    strings[i] = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16() * 2));
                return strings;
            }
        }

        [Fact]
        public void InstallWritesTheFilesAndThreeShortcuts()
        {
            // The package holds an app.exe, which is expected to become exeFile and get the
            // shortcuts.
            string package = Compile(MakeFolder("license.txt", "app.exe", "sub/data.txt"), "My App", false);
            // Desktop/keep.txt makes the desktop folder exist before the install.
            string home = MakeFolder("Desktop/keep.txt");
            string folder = MakeFolder("keep.txt");

            Program.Params prams = Install(package, folder, home);

            Assert.Equal("content of sub/data.txt", File.ReadAllText(Path.Combine(folder, "sub", "data.txt")));
            Assert.Equal("content of app.exe", File.ReadAllText(Path.Combine(folder, "app.exe")));
            Assert.True(Directory.Exists(Path.Combine(folder, "imageCache")));
            Assert.Equal(Path.Combine(folder, "app.exe"), prams.exeFile);
            // A shortcut is expected in the install folder, the applications folder under home and
            // the desktop. Each has the app name as description, the exe as target and the install
            // folder as working directory.
            foreach (string link in new[] { folder, Path.Combine(home, ".local", "share", "applications"), Path.Combine(home, "Desktop") })
                Assert.Equal(new[] { "My App", prams.exeFile, folder }, ReadLink(Path.Combine(link, "My App.lnk")));
        }

        [Fact]
        public void PackageWithoutLicenseOrExeInstallsWithoutShortcut()
        {
            string package = Compile(MakeFolder("readme.txt", "sub/data.txt"), "Plain", false);
            string home = MakeFolder("Desktop/keep.txt");
            string folder = MakeFolder("keep.txt");

            Program.Params prams = Install(package, folder, home);

            Assert.Equal("content of readme.txt", File.ReadAllText(Path.Combine(folder, "readme.txt")));
            Assert.Equal("content of sub/data.txt", File.ReadAllText(Path.Combine(folder, "sub", "data.txt")));
            Assert.Null(prams.exeFile);
            Assert.Empty(Directory.GetFiles(folder, "*.lnk"));
            Assert.Empty(Directory.GetFiles(Path.Combine(home, "Desktop"), "*.lnk"));

            // A directory already sitting at sub/data.txt makes writing that file fail, so Error
            // is expected with the path in the message.
            folder = MakeFolder("sub/data.txt/keep.txt");
            prams = Install(package, folder, home, true);
            Assert.Contains("Unable to write to the file: " + Path.Combine(folder, "sub", "data.txt"), prams.ErrorMessage);
        }

        /// <summary>
        /// Adds a page with the given name and control, then invokes the private wiz_ValidatePage
        /// on it; the page name selects which check the handler runs.
        /// </summary>
        private static bool ValidatePage(Program program, WizardCtl wizard, string name, Control control)
        {
            MethodInfo validate = typeof(Program).GetMethod("wiz_ValidatePage", BindingFlags.NonPublic | BindingFlags.Instance);
            WizardCtl.WizardPage page = wizard.AddPage(name, name, "", control, (string)null, false, null, -1);
            return (bool)validate.Invoke(program, new object[] { wizard, page });
        }

        [Fact]
        public void AcceptancePageAndWizardRefuseUntilTheLicenseIsAccepted()
        {
            Program program = new Program();
            WizardCtl wizard = new WizardCtl();
            // agree is a private field of Program, read by reflection so the test toggles the very
            // box the handler inspects.
            CheckBox agree = (CheckBox)typeof(Program).GetField("agree", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program);
            MethodInfo validateWizard = typeof(Program).GetMethod("wiz_ValidateWizard", BindingFlags.NonPublic | BindingFlags.Instance);

            bool valid = true;
            // While unchecked, the License2 page and the whole wizard are each refused with
            // exactly one message box, and IsValid ends false.
            Assert.Single(Ui.AnswerMessageBoxes(true, () => valid = ValidatePage(program, wizard, "License2", agree)));
            Assert.False(valid);
            Assert.Single(Ui.AnswerMessageBoxes(true, () => validateWizard.Invoke(program, new object[] { wizard, EventArgs.Empty })));
            Assert.False(wizard.IsValid);

            agree.Checked = true;
            // Once checked, the page passes without any message box.
            Assert.Empty(Ui.AnswerMessageBoxes(true, () => valid = ValidatePage(program, wizard, "License2", agree)));
            Assert.True(valid);
        }

        [Fact]
        public void FolderPageOffersToCreateAMissingFolder()
        {
            Program program = new Program();
            WizardCtl wizard = new WizardCtl();
            TextBoxEllipsesCtl pathBox = new TextBoxEllipsesCtl();
            // The path lies two levels below an existing temp folder, so neither level exists yet.
            pathBox.Text = Path.Combine(MakeFolder("keep.txt"), "new", "app");

            bool valid = true;
            // Answering Cancel to the offer leaves the folder uncreated and the page refused.
            // Answering OK creates it and passes, and once it exists no box is shown.
            Assert.Single(Ui.AnswerMessageBoxes(false, () => valid = ValidatePage(program, wizard, "PathSelection", pathBox)));
            Assert.False(valid);
            Assert.False(Directory.Exists(pathBox.Text));

            Assert.Single(Ui.AnswerMessageBoxes(true, () => valid = ValidatePage(program, wizard, "PathSelection", pathBox)));
            Assert.True(valid);
            Assert.True(Directory.Exists(pathBox.Text));

            Assert.Empty(Ui.AnswerMessageBoxes(true, () => valid = ValidatePage(program, wizard, "PathSelection", pathBox)));
            Assert.True(valid);
        }
    }
}
