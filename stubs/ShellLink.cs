// Stand-in for the Windows shell's link object (IShellLink with IPersistFile), which Mono does
// not have. It keeps the members that SellaNix calls and writes the shortcut itself, in the
// Shell Link (.lnk) binary format: the 76-byte header, then the StringData.
namespace ControlLib
{
    using System;
    using System.IO;
    using System.Text;

    public class ShellLink : IDisposable
    {
        public enum LinkDisplayMode
        {
            edmNormal = 1
        }

        private const int HasName = 0x04, HasRelativePath = 0x08, HasWorkingDir = 0x10, IsUnicode = 0x80;
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public string Target;
        public string WorkingDirectory;
        public string Description;
        public LinkDisplayMode DisplayMode = LinkDisplayMode.edmNormal;

        public void Save(string path)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0x4C);
                writer.Write(LinkClsid.ToByteArray());
                writer.Write(HasName | HasRelativePath | HasWorkingDir | IsUnicode);
                writer.Write(0);                // file attributes
                writer.Write(new byte[24]);     // creation, access and write times
                writer.Write(0);                // file size
                writer.Write(0);                // icon index
                writer.Write((int)DisplayMode);
                writer.Write(new byte[12]);     // hot key and reserved
                WriteString(writer, Description);
                WriteString(writer, Target);
                WriteString(writer, WorkingDirectory);
                writer.Write(0);                // terminal block
            }
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            text = text ?? "";
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        public void Dispose()
        {
        }
    }
}
