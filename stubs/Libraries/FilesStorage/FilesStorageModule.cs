// Stands in for FilesStorage.Configurations.FilesStorageModule (FilesStorage is not served): the
// Autofac module that registers the file store.
using System;
using System.IO;
using Autofac;

namespace FilesStorage.Configurations
{
    public class FilesStorageModule : Module
    {
        /// <summary>
        /// The folder the files are kept in; a "FilesStorage" folder under the application base
        /// unless set.
        /// </summary>
        public string RootPath { get; set; }

        protected override void Load(ContainerBuilder builder)
        {
            var rootPath = string.IsNullOrEmpty(RootPath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FilesStorage")
                : RootPath;
            builder.Register(c => new FolderFilesStorage(rootPath)).As<IFilesStorage>().SingleInstance();
        }
    }
}
