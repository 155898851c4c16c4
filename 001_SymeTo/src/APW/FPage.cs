/*
 * One loaded page: its parsed info and one-based number, shown by ToString.
 */
namespace SymeTo.APW
{
    public class FPage
    {
        public APWPageInfo mAPWPageInfo;
        public uint pagenum;

        public override string ToString()
        {
            return "page " + pagenum;
        }
    }
}
