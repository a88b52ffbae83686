/*
 * Builds file-backed data contexts for a JSON file named by FileName in the folder given at
 * construction, returning a new FileDataContext on each call.
 */
using System.IO;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class DataContextFactory
    {
        public const string FileName = "data.json";
        private readonly string fileFolder;

        public DataContextFactory(string fileFolder)
        {
            this.fileFolder = fileFolder;
        }

        public IDataContext GetDataContext()
        {
            return new FileDataContext(Path.Combine(fileFolder, FileName));
        }
    }
}
