/*
 * Holds a mutable width and height pair as floats, set together by the constructor.
 */
namespace LorraRex
{
    public struct CGSize
    {
        public float Width { get; set; }
        public float Height { get; set; }

        public CGSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }
}
