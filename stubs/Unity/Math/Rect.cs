// Stand-in for Unity: Rect.
namespace UnityEngine
{
    public struct Rect
    {
        /// <summary>
        /// Only the constructor sets these; Unity's Rect exposes x and y.
        /// </summary>
        float _x;
        float _y;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            this.width = width;
            this.height = height;
        }

        public float width { get; set; }
        public float height { get; set; }

        public Vector2 size
        {
            get => new Vector2(width, height);
            set { width = value.x; height = value.y; }
        }
    }
}
