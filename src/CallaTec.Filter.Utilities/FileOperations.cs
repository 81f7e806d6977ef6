namespace CallaTec.Filter.Utilities
{
    using System;
    using System.IO;

    /// <summary>
    /// The settings files of the program's data folder (common application data\CallaTecFilter),
    /// each holding its object compressed by GZip.
    /// </summary>
    public static class FileOperations
    {
        internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CallaTecFilter");
        const string ClientSettingFile = "ClientSetting.dat";
        const string ServerSettingFile = "ServerSetting.dat";

        public static byte[] ReadClientSetting()
        {
            return Read(ClientSettingFile);
        }

        public static void SaveClientSetting(object setting)
        {
            Save(ClientSettingFile, setting);
        }

        public static byte[] ReadServerSetting()
        {
            return Read(ServerSettingFile);
        }

        public static void SaveServerSetting(object setting)
        {
            Save(ServerSettingFile, setting);
        }

        /// <summary>
        /// The file's bytes as written, or null when there is no file yet.
        /// </summary>
        static byte[] Read(string fileName)
        {
            string path = Path.Combine(DataFolder, fileName);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        static void Save(string fileName, object setting)
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllBytes(Path.Combine(DataFolder, fileName), new GZip().Compress(setting));
        }
    }
}
