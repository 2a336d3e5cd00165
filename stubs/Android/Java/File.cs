// Stand-in for java.io.File (Mono.Android's Java.IO.File): a path on the phone's storage, over System.IO.
using System.IO;
using System.Linq;

namespace Java.IO
{
    public class File
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public bool IsDirectory => Directory.Exists(Path);

        public bool IsFile => System.IO.File.Exists(Path);

        public bool Exists()
        {
            return IsFile || IsDirectory;
        }

        /// <summary>Makes this directory when its parent exists; false when it exists already.</summary>
        public bool Mkdir()
        {
            var parent = System.IO.Path.GetDirectoryName(AbsolutePath);
            if (Exists() || parent == null || !Directory.Exists(parent))
            {
                return false;
            }
            Directory.CreateDirectory(Path);
            return true;
        }

        /// <summary>Deletes a file or an empty directory; false when it can't.</summary>
        public bool Delete()
        {
            try
            {
                if (IsFile)
                {
                    System.IO.File.Delete(Path);
                    return true;
                }
                if (IsDirectory && !Directory.EnumerateFileSystemEntries(Path).Any())
                {
                    Directory.Delete(Path);
                    return true;
                }
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            return false;
        }

        /// <summary>The entries of this directory, null when it is not one.</summary>
        public File[] ListFiles()
        {
            if (!IsDirectory)
            {
                return null;
            }
            return Directory.EnumerateFileSystemEntries(Path).Select(p => new File(p)).ToArray();
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
