/*
 * One day's summed Tid with its DagNr1900, from GetTWork.
 */
namespace RenvaRel
{
    public class TWork
    {
        public int Tid { get; set; }
        public int DagNr1900 { get; set; }
    }
}
