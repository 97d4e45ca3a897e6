// Stand-in for the SevenZipExtractor package (not served by any registry reachable here).
// It offers only the members TalneRo calls and hands the real work on to SharpCompress,
// which reads 7z and zip archives.
using System;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZipExtractor
{
    public class ArchiveFile : IDisposable
    {
        private readonly IArchive archive;

        public ArchiveFile(string archiveFilePath)
        {
            archive = ArchiveFactory.OpenArchive(archiveFilePath);
        }

        /// <summary>
        /// Writes every file of the archive under outputFolder, keeping the folders stored in it.
        /// </summary>
        public void Extract(string outputFolder, bool overwrite = false)
        {
            Directory.CreateDirectory(outputFolder);
            archive.WriteToDirectory(outputFolder, new ExtractionOptions { ExtractFullPath = true, Overwrite = overwrite });
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
