using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    public class SetupTests
    {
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
            string work = MakeFolder();
            Directory.CreateDirectory(work);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(SellaNix.Program).Assembly.Location + "\" COMPILE \"" + source + "\" \"" + name + "\"" + (sql ? " SQL" : ""));
            info.WorkingDirectory = work;
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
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
                    Assert.Equal("content of " + names[i].Replace('\\', '/'), System.Text.Encoding.UTF8.GetString(content.ToArray()));
                    Assert.Equal(size, content.Length);
                }
                Array.Sort(names, StringComparer.Ordinal);
                Assert.Equal(new[] { "a.txt", "license.txt", "sub\\b.txt" }, names);
                Assert.Equal("ENDOFSTREAM", reader.ReadString());
            }
        }
    }
}
