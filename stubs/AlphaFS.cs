// Stand-in for AlphaFS (Alphaleonis.Win32.Filesystem): the served package calls Win32 and rejects
// Linux paths, so File.Create hands on to System.IO.File.Create.
using System.IO;

namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static FileStream Create(string path)
        {
            return System.IO.File.Create(path);
        }
    }
}
