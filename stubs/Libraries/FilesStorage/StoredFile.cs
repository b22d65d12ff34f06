// Stands in for FilesStorage.Model (FilesStorage is not served): the description of a stored
// file, the fields the attached-file rows keep (key, name, MIME type, size, hash).
using System;

namespace FilesStorage.Model
{
    public class StoredFile
    {
        public Guid Key { get; set; }

        public string Name { get; set; }

        public string MimeType { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// SHA-256 of the content, lower-case hex.
        /// </summary>
        public string Hash { get; set; }
    }
}
