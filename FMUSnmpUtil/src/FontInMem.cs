/*
 * Holds two int arrays sized by the constructor's arguments and a count of used HDD index slots
 * that starts at zero.
 */
namespace FMUSnmpUtil
{
    internal struct FontInMem
    {
        public int[] MemType;

        public int[] HDDIndexArr;
        public int HDDIndexCount;

        public FontInMem(int MemTypeSize, int HDDIndexArrSize)
        {
            MemType       = new int[MemTypeSize];
            HDDIndexArr   = new int[HDDIndexArrSize];
            HDDIndexCount = 0;
        }
    }
}
