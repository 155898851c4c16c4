// Stand-in for iText 7's PageSize (iText is not served here): a page's width and height in points.
namespace iText.Kernel.Geom
{
    public class PageSize
    {
        private readonly float width;
        private readonly float height;

        public PageSize(float width, float height)
        {
            this.width = width;
            this.height = height;
        }

        public float GetWidth() => width;

        public float GetHeight() => height;
    }
}
