/*
 * Supplies Nancy with a fixed root path chosen by the caller at construction and returned
 * unchanged by every GetRootPath call.
 */
using Nancy;

namespace DataLinkAdapter
{
    public class CustomRootPathProvider : IRootPathProvider
    {
        private readonly string mRootPath;

        public CustomRootPathProvider(string rootPath)
        {
            mRootPath = rootPath;
        }

        public string GetRootPath()
        {
            return mRootPath;
        }
    }
}
