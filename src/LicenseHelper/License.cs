/*
 * Holds two Base64 licence keys and exposes each one, decoded, as an in-memory stream that a
 * licence loader can read.
 */
using System;
using System.IO;
using Aspose.Pdf; // Must import this

namespace LicenseHelper
{
    public static class License
    {
        static License() { }

        public const string Key = "YOUR_ASPOSE_LICENSE_BASE64";
        public const string Key2 = "YOUR_ASPOSE_LICENSE_BASE64";

        /// <summary>
        /// Both streams are built when the class is first used, so a key that is not valid Base64
        /// makes that first access throw.
        /// </summary>
        public static Stream LStream = new MemoryStream(Convert.FromBase64String(Key));
        public static Stream LStream2 = new MemoryStream(Convert.FromBase64String(Key2));
    }
}
