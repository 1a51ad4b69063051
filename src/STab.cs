/*
 * Short copy of a Tab that keeps only its number and a trimmed name.
 */
namespace RenvaRel
{
    public class STab
    {
        public STab(Tab tab)
        {
            this.Nr = tab.Nr;
            // A 50-character name keeps its first 40; Navn must not be null.
            this.Navn = tab.Navn.Length > 40 ? tab.Navn.Substring(0, 40) : tab.Navn;
        }
        public STab()
        {
        }

        public int TID { get; set; }
        public string Nr { get; set; }
        public string Navn { get; set; }
    }
}
