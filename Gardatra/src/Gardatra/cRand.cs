/*
 * Linear congruential generator: each rand() call sets myRand to myRand*214013+2531011, wrapping
 * modulo 2^32, and returns bits 16 to 30, a value from 0 to 32767. resetMark saves the state and
 * loadMark restores it, which replays the same sequence.
 */
namespace Gardatra
{
    class cRand
    {
        private uint myRand;
        private uint mark;
        public cRand()
        {
            mark = 0;
            myRand = 0;
        }
        private void seed(uint value)
        {
            myRand = value;
        }
        public int rand()
        {
            return (int)((myRand = myRand * 214013 + 2531011) >> 16) & 0x7fff;
        }
        public void resetMark()
        {
            mark = myRand;
        }
        public void loadMark()
        {
            myRand = mark;
        }
        private float randf()
        {
            // Divides by 32767, so the result can be exactly 0 or exactly 1.
            return rand() / 32767.0f;
        }
        private float randf(float max)
        {
            return randf() * max;
        }
        public float randf(float min, float max)
        {
            return randf() * (max - min) + min;
        }
        public int rand(int max)
        {
            // max must not be 0, since the modulo would then throw.
            return rand() % max;
        }
        private int rand(int min, int max)
        {
            return rand() % (max - min) + min;
        }
        private cVec3f randVec3f(float minv, float maxv)
        {
            return new cVec3f(randf(minv, maxv), randf(minv, maxv), randf(minv, maxv));
        }
    }
}
