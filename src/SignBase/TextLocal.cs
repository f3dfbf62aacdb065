/*
 * Holds an x, y position and a page number, all set by the constructor and read through getters.
 * getPageNum returns the int page number as a float.
 */
namespace DZQZ.SignBase
{
    class TextLocal
    {
        private float x;
        private float y;
        private int pageNum;
        private float length;

        public TextLocal(float x, float y, int pageNum)
        {
            this.x = x;
            this.y = y;
            this.pageNum = pageNum;
        }

        public float getX()
        {
            return x;
        }

        public float getY()
        {
            return y;
        }

        public float getPageNum()
        {
            return pageNum;
        }
    }
}
