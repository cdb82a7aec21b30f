namespace OpenCvSharpExtext
{
    // One detected object: box in pixels, category id and score.
    public struct BoundingBox
    {
        /// <summary>
        /// x and y are the top-left corner; w and h are the size.
        /// </summary>
        public uint x, y, w, h;
        public uint obj_id;
        public float prob;
    }
}
