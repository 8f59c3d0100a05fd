using System.IO;
using System.IO.Compression;

namespace GenericUnits.Utils
{
    /// <summary>
    /// Builds the project archive: a zip of the folder that holds the project file, its entries
    /// under that folder's name.
    /// </summary>
    public class ZAP16Builder
    {
        private string ProjectPath;

        public ZAP16Builder(string projectPath)
        {
            ProjectPath = projectPath;
        }

        /// <summary>
        /// Replaces whatever file is at archivePath.
        /// </summary>
        public void Build(string archivePath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(ProjectPath));
            File.Delete(archivePath);
            ZipFile.CreateFromDirectory(folder, archivePath, CompressionLevel.Optimal, true);
        }
    }
}
