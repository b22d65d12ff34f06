// Stands in for the FilesStorage file store (FilesStorage is not served): files kept in a folder
// under a generated key, each with a JSON description beside it.
using System;
using System.IO;
using System.Security.Cryptography;
using FilesStorage.Model;
using Newtonsoft.Json;

namespace FilesStorage
{
    public interface IFilesStorage
    {
        StoredFile Save(Stream content, string name, string mimeType);

        /// <summary>
        /// Null when no file has the key.
        /// </summary>
        StoredFile GetInfo(Guid key);

        /// <summary>
        /// Null when no file has the key; the caller disposes the stream.
        /// </summary>
        Stream Open(Guid key);

        bool Delete(Guid key);
    }

    public class FolderFilesStorage : IFilesStorage
    {
        private readonly string rootPath;

        public FolderFilesStorage(string rootPath)
        {
            if (string.IsNullOrEmpty(rootPath)) { throw new ArgumentException("A folder is required.", "rootPath"); }
            this.rootPath = rootPath;
            Directory.CreateDirectory(rootPath);
        }

        public StoredFile Save(Stream content, string name, string mimeType)
        {
            if (content == null) { throw new ArgumentNullException("content"); }
            var key = Guid.NewGuid();
            var dataPath = DataPath(key);
            var tempPath = dataPath + ".tmp";

            byte[] hash;
            long size;
            using (var sha = SHA256.Create())
            {
                using (var file = File.Create(tempPath))
                using (var hashing = new CryptoStream(file, sha, CryptoStreamMode.Write))
                {
                    content.CopyTo(hashing);
                    hashing.FlushFinalBlock();
                    size = file.Length;
                }
                hash = sha.Hash;
            }
            File.Move(tempPath, dataPath);

            var stored = new StoredFile
            {
                Key = key,
                Name = name,
                MimeType = mimeType,
                Size = size,
                Hash = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant()
            };
            File.WriteAllText(InfoPath(key), JsonConvert.SerializeObject(stored));
            return stored;
        }

        public StoredFile GetInfo(Guid key)
        {
            var infoPath = InfoPath(key);
            return File.Exists(infoPath) ? JsonConvert.DeserializeObject<StoredFile>(File.ReadAllText(infoPath)) : null;
        }

        public Stream Open(Guid key)
        {
            var dataPath = DataPath(key);
            return File.Exists(dataPath) ? File.OpenRead(dataPath) : null;
        }

        public bool Delete(Guid key)
        {
            var dataPath = DataPath(key);
            if (!File.Exists(dataPath)) return false;
            File.Delete(dataPath);
            File.Delete(InfoPath(key));
            return true;
        }

        private string DataPath(Guid key)
        {
            return Path.Combine(rootPath, key.ToString("N"));
        }

        private string InfoPath(Guid key)
        {
            return DataPath(key) + ".json";
        }
    }
}
