/*
 * Pairs a file name with a hash string. FullPath joins Program.BaseDirectory and the name
 * directly, with no separator added between them.
 */
namespace MageLauncher
{
    public class FileHash
    {
        public string FileName;
        public string Hash;

        public string FullPath
        {
            get
            {
                return string.Format("{0}{1}", Program.BaseDirectory, FileName);
            }
        }

        public FileHash(string fileName, string hash)
        {
            FileName = fileName;
            Hash = hash;
        }
    }
}
