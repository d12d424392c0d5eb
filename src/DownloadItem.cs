/*
 * Holds one update file's link and parsed version, and records where that file was saved; the item
 * counts as downloaded once that saved file exists.
 */
using System;
using System.IO;

namespace DiiBookUpdate
{
    class DownloadItem
    {
        public DownloadItem(string downloadLink, string fileVersion)
        {
            this.DownloadLink = downloadLink;
            // Parsing throws for a string that is not at least major.minor, such as "1".
            this.FileVersion = new Version(fileVersion);
        }

        public Version FileVersion { get; private set; }
        public string DownloadLink { get; private set; }
        public string LocalFile { get; set; }

        public bool IsFinish
        {
            get
            {
                return !string.IsNullOrEmpty(this.LocalFile) && File.Exists(LocalFile);
            }
        }

        public override string ToString()
        {
            return this.FileVersion + "  " + this.DownloadLink;
        }
    }
}
