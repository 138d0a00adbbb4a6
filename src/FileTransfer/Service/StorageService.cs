/*
 * Keeps a copy of each flashed file under a temp directory relative to the working directory,
 * named by the transfer name plus the source file's extension, so an update run can compare pages
 * against it.
 */
using System.IO;

namespace HyperFlasherCli.FileTransfer.Service
{
    internal class StorageService
    {
        private const string TempDirectoryPath = "temp";
        
        public void StoreTransferredFile(string path, string name )
        {
            if (File.Exists(path))
            {
                EnsureDirectoryExists(TempDirectoryPath);
                var tempFilePath = GetTempFilePath(path, name);
                // File.Copy without overwrite throws if the target exists, so an older copy is
                // deleted first.
                DeleteFile(tempFilePath);
                File.Copy(path, tempFilePath);
            }
        }
        
        private static void DeleteFile(string tempFilePath)
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }

        /// <summary>
        /// For path fw/app.bin and name main this gives temp/main.bin.
        /// </summary>
        private static string GetTempFilePath(string path, string name)
        {
            var fileExtension = Path.GetExtension(path);
            return Path.Combine(TempDirectoryPath, name + fileExtension);
        }

        public static void EnsureDirectoryExists(string path)
        {
            Directory.CreateDirectory(path);
        }

        public bool IsFileInStorage(string filePath, string name)
        {
            return File.Exists(GetTempFilePath(filePath, name));
        }

        public byte[] GetTransferredFile(string filePath, string name)
        {
            return File.ReadAllBytes(GetTempFilePath(filePath, name));
        }
    }
}
