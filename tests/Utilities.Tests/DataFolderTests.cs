using System;
using System.Collections.Generic;
using System.IO;
using CallaTec.Filter.Commons;
using Xunit;

namespace CallaTec.Filter.Utilities.Tests
{
    /// <summary>
    /// These write into the program's data folder of this machine; whatever was there before is
    /// put back afterwards.
    /// </summary>
    public class DataFolderTests
    {
        /// <summary>
        /// This is the shared CommonApplicationData folder, so the tests need write access to it.
        /// </summary>
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CallaTecFilter");

        /// <summary>
        /// The test runs against a snapshot. A file that existed is written back byte for byte, one
        /// that did not is deleted, and the folder is removed only if this test created it.
        /// </summary>
        static void InDataFolder(string fileName, Action<string> test)
        {
            bool hadFolder = Directory.Exists(Folder);
            string path = Path.Combine(Folder, fileName);
            byte[] before = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                test(path);
            }
            finally
            {
                // This runs even when the test throws, so a failed assertion still leaves the
                // folder as it was found.
                if (before != null)
                    File.WriteAllBytes(path, before);
                else if (File.Exists(path))
                    File.Delete(path);
                if (!hadFolder && Directory.Exists(Folder))
                    Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void ServerSettingSavedAndReadBack()
        {
            InDataFolder("ServerSetting.dat", path =>
            {
                // With the file gone, ReadServerSetting must return null rather than throw.
                if (File.Exists(path))
                    File.Delete(path);
                Assert.Null(FileOperations.ReadServerSetting());

                FileOperations.SaveServerSetting(new ServerControlledItems
                {
                    AdRegExps = new List<AdRegExp> { new AdRegExp { RegExp = "ads?", Replace = "" } },
                    ExcludedProcess = new List<string> { "svchost" },
                    ExcludedCerts = new List<string> { "bank.com.tr" },
                    WithAd = true
                });
                var zip = new GZip();
                // ReadServerSetting hands back the stored bytes still compressed; only GZip turns
                // them into the object.
                var read = zip.Decompress<ServerControlledItems>(FileOperations.ReadServerSetting());
                Assert.Equal("ads?", read.AdRegExps[0].RegExp);
                Assert.Equal(new[] { "svchost" }, read.ExcludedProcess);
                Assert.Equal(new[] { "bank.com.tr" }, read.ExcludedCerts);
                Assert.True(read.WithAd);
                // A list never set comes back null, not empty.
                Assert.Null(read.ExcludedAdsWebsites);
            });
        }

        [Fact]
        public void DamagedSettingsReadAsNull()
        {
            var zip = new GZip();
            var bytes = zip.Compress(new ServerControlledItems { ExcludedCerts = new List<string> { "a" } });
            Assert.NotNull(zip.Decompress<ServerControlledItems>(bytes));

            var cut = new byte[bytes.Length / 2];
            Array.Copy(bytes, cut, cut.Length);
            // A truncated stream and random bytes both give null rather than an exception.
            Assert.Null(zip.Decompress<ServerControlledItems>(cut));
            Assert.Null(zip.Decompress<ServerControlledItems>(new byte[] { 1, 2, 3, 4 }));
            // Readable, but not the type asked for.
            Assert.Null(zip.Decompress<ServerControlledItems>(zip.Compress("token")));
        }

        [Fact]
        public void LoggedErrorGoesToFileAndCallback()
        {
            // As FilterClient's App sets its logger up.
            var logger = new global::Utilities.ExceptionLogger(false);
            logger.NotificationType = global::Utilities.NotificationType.ExtLogger;
            var fileLogger = new global::Utilities.TextFileLogger();
            logger.AddLogger(fileLogger);
            var sent = new List<string>();
            void ErrorSender(object sender, string error) { sent.Add(error); }
            // The callback receives the same error text that goes to the file.
            fileLogger.ExtErrorLog = ErrorSender;

            // The log file is named after the running process and lives in the data folder.
            InDataFolder(System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log", path =>
            {
                logger.LogException(new InvalidOperationException("disk gone"));
                Assert.Contains("disk gone", sent[0]);
                Assert.Contains("InvalidOperationException: disk gone", File.ReadAllText(path));
            });
        }
    }
}
