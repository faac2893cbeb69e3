/*
 * Holds the newest-release manifest and downloads the binary at Url to a new GUID-named .bin file
 * in the temp folder, returning its path.
 */
using System;
using System.IO;
using System.Net;

namespace X3FTester.Firmware
{
    class FirmwareVersion
    {
        public string Version { get; set; }
        public string Url { get; set; }

        public string getFirmwareFile()
        {
            Guid guid = Guid.NewGuid();
            string tempFilePath = Path.GetTempPath() + ($"{guid}.bin");
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(Url, tempFilePath);
            }
            // Collapses any doubled backslash in the path into one.
            tempFilePath = tempFilePath.Replace("\\\\", "\\");
            return tempFilePath;
        }
    }
}
