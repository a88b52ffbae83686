/*
 * Creates file-backed data contexts that all point at data.json inside one folder.
 */
using System.IO;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class DataContextFactory
    {
        public const string FileName = "data.json";

        private readonly string fileFolder;

        public DataContextFactory(string fileFolder)
        {
            this.fileFolder = fileFolder;
        }

        /// <summary>
        /// Each call returns a new FileDataContext with its own lock, so two contexts from this
        /// factory do not block each other.
        /// </summary>
        public IDataContext GetDataContext()
        {
            return new FileDataContext(Path.Combine(fileFolder, FileName));
        }
    }
}
