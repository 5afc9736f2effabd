namespace Allabex.Core.Utils
{
    /// <summary>
    /// Быстрый генератор псевдослучайных чисел (xorshift), не для криптографии.
    /// </summary>
    public class FastRandom
    {
        private uint m_x;
        private uint m_y;
        private uint m_z;
        private uint m_w;

        /// <summary>
        /// Генератор с начальным значением от текущего времени.
        /// </summary>
        public FastRandom()
            : this(System.Environment.TickCount ^ System.Guid.NewGuid().GetHashCode())
        {
        }

        /// <summary>
        /// Генератор с заданным начальным значением.
        /// </summary>
        public FastRandom(int seed)
        {
            Reinitialise(seed);
        }

        /// <summary>
        /// Начинает последовательность заново с заданного начального значения.
        /// </summary>
        public void Reinitialise(int seed)
        {
            m_x = (uint)seed;
            m_y = 842502087;
            m_z = 3579807591;
            m_w = 273326509;
        }

        /// <summary>
        /// Число в диапазоне [lowerBound, upperBound).
        /// </summary>
        public int Next(int lowerBound, int upperBound)
        {
            if (lowerBound >= upperBound)
            {
                return lowerBound;
            }

            var t = m_x ^ (m_x << 11);
            m_x = m_y;
            m_y = m_z;
            m_z = m_w;
            m_w = m_w ^ (m_w >> 19) ^ t ^ (t >> 8);
            var range = (long)upperBound - lowerBound;
            return lowerBound + (int)(m_w % (ulong)range);
        }
    }
}
