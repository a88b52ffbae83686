/*
 * Each call to GetDataContext returns a new FileDataContext for data.json inside the folder given
 * to the constructor.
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
