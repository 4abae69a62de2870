// Stand-in for the Syroot.Windows.IO.KnownFolders package (not served by NuGet here): only the
// members the program calls. The Windows known-folder API is out of reach, so Downloads is the
// Downloads folder in the user's profile.
using System;

namespace Syroot.Windows.IO
{
    public enum KnownFolderType
    {
        Downloads
    }

    public class KnownFolder
    {
        private KnownFolderType mType;

        public KnownFolder(KnownFolderType type)
        {
            mType = type;
        }

        public string Path
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
    }
}
