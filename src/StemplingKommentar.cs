/*
 * Carries a new Kommentar for the stamping with this StemplingID.
 */
namespace RenvaRel
{
    public class StemplingKommentar
    {
        public int StemplingID { get; set; }
        public string Kommentar { get; set; }
    }
}
