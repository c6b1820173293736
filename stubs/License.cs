// Stand-in for the product's licence service, which is not rebuilt here: it always answers expired.
namespace DravaZo
{
    internal static class License
    {
        public static bool IsExpired
        {
            get { return true; }
        }
    }
}
