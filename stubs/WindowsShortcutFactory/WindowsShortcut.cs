// Stand-in for the WindowsShortcutFactory package, which NuGet does not serve: only what the installer calls.
// Save writes a Shell Link (.lnk) file in the MS-SHLLINK layout, with the target as the local base path of its LinkInfo.
using System;
using System.IO;
using System.Text;

namespace WindowsShortcutFactory
{
    public class WindowsShortcut : IDisposable
    {
        const int HasLinkInfo = 0x2;
        const int HasName = 0x4;
        const int HasWorkingDir = 0x10;
        const int IsUnicode = 0x80;

        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        public void Save(string file)
        {
            using (var writer = new BinaryWriter(File.Create(file)))
            {
                WriteHeader(writer);
                WriteLinkInfo(writer);
                WriteString(writer, Description);
                WriteString(writer, WorkingDirectory);
                writer.Write(0); // TerminalBlock of the ExtraData
            }
        }

        void WriteHeader(BinaryWriter writer)
        {
            var flags = HasLinkInfo | IsUnicode
                | (Description != null ? HasName : 0)
                | (WorkingDirectory != null ? HasWorkingDir : 0);
            writer.Write(0x4C); // HeaderSize
            writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray()); // LinkCLSID
            writer.Write(flags);
            writer.Write(0); // FileAttributes
            writer.Write(new byte[24]); // CreationTime, AccessTime, WriteTime
            writer.Write(0); // FileSize
            writer.Write(0); // IconIndex
            writer.Write(1); // ShowCommand: SW_SHOWNORMAL
            writer.Write(new byte[12]); // HotKey, Reserved1, Reserved2, Reserved3
        }

        void WriteLinkInfo(BinaryWriter writer)
        {
            const int headerSize = 0x1C;
            const int volumeIdSize = 0x11;
            var basePath = Encoding.Default.GetBytes(Path + "\0");
            var suffixOffset = headerSize + volumeIdSize + basePath.Length;
            writer.Write(suffixOffset + 1); // LinkInfoSize
            writer.Write(headerSize); // LinkInfoHeaderSize
            writer.Write(1); // LinkInfoFlags: VolumeIDAndLocalBasePath
            writer.Write(headerSize); // VolumeIDOffset
            writer.Write(headerSize + volumeIdSize); // LocalBasePathOffset
            writer.Write(0); // CommonNetworkRelativeLinkOffset
            writer.Write(suffixOffset); // CommonPathSuffixOffset
            writer.Write(volumeIdSize); // VolumeIDSize
            writer.Write(3); // DriveType: DRIVE_FIXED
            writer.Write(0); // DriveSerialNumber
            writer.Write(0x10); // VolumeLabelOffset
            writer.Write((byte)0); // VolumeLabel: empty
            writer.Write(basePath); // LocalBasePath
            writer.Write((byte)0); // CommonPathSuffix: empty
        }

        static void WriteString(BinaryWriter writer, string value)
        {
            if (value != null)
            {
                writer.Write((ushort)value.Length);
                writer.Write(Encoding.Unicode.GetBytes(value));
            }
        }

        public void Dispose()
        {
        }
    }
}
