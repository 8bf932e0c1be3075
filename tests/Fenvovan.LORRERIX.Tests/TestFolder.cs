using System.IO;

namespace Fenvovan.LORRERIX.Tests
{
    internal static class TestFolder
    {
        /// <summary>
        /// A new empty folder under the temporary folder.
        /// </summary>
        public static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "lorrerix-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
