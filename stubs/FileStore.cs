// Stand-in for the platform's file store: the PPI names a folder and a stored file lives at
// <PPI>/<fileId>/<file name>; a new file takes the next free number as its id.
using System;
using System.IO;
using System.Linq;

namespace NextWay.Entities.Marketplace.App
{
    public static class FileStore
    {
        public static long Save(string ppi, string fileName, Action<string> writeFile)
        {
            long fileId = Directory.CreateDirectory(ppi).GetDirectories()
                .Select(folder => long.TryParse(folder.Name, out long id) ? id : 0)
                .DefaultIfEmpty(0).Max() + 1;
            string folderPath = Directory.CreateDirectory(Path.Combine(ppi, fileId.ToString())).FullName;
            writeFile(Path.Combine(folderPath, fileName));
            return fileId;
        }

        /// <summary>Returns the path of the stored file, or null when the id has none.</summary>
        public static string GetPath(string ppi, string fileId)
        {
            string folderPath = Path.Combine(ppi, fileId);
            return Directory.Exists(folderPath) ? Directory.GetFiles(folderPath).FirstOrDefault() : null;
        }
    }
}
