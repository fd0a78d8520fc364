// Stand-in for the ID3 package, which NuGet does not serve: only what the installer calls.
// The tag is read by TagLibSharp.
using System;
using System.IO;

namespace Id3
{
    public enum Mp3Permissions
    {
        Read,
    }

    public enum Id3TagFamily
    {
        Version2X,
    }

    public class Id3Tag
    {
        /// <summary>
        /// Artists and Title are plain strings filled from TagLib's joined performers and title,
        /// unlike the Id3 package, where each is a frame object.
        /// </summary>
        public string Artists { get; internal set; }
        public string Title { get; internal set; }
    }

    public class Mp3 : IDisposable
    {
        class Data : TagLib.File.IFileAbstraction
        {
            public Data(byte[] data)
            {
                ReadStream = new MemoryStream(data, false);
            }

            public string Name => "music.mp3";
            public Stream ReadStream { get; }
            public Stream WriteStream => ReadStream;

            public void CloseStream(Stream stream)
            {
            }
        }

        readonly TagLib.File file;

        public Mp3(byte[] data, Mp3Permissions permissions)
        {
            file = new TagLib.Mpeg.AudioFile(new Data(data));
        }

        public Id3Tag GetTag(Id3TagFamily family)
        {
            var tag = file.GetTag(TagLib.TagTypes.Id3v2);
            if (tag == null)
            {
                return null;
            }
            return new Id3Tag { Artists = tag.JoinedPerformers, Title = tag.Title };
        }

        public void Dispose()
        {
            file.Dispose();
        }
    }
}
