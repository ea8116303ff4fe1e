/*
 * Plain fields for one release: revision, size, SHA-256 hash, URL.
 */
namespace CalvoTix
{
    public class LauncherRelease
    {
        public int revision;
        public long size;
        public string sha256;
        public string url;
    }
}
