/*
 * Carries a day number, its day type and its weekday as integers.
 */
namespace RenvaRel.Models
{
    public class DagTypeDto
    {
        public int DagNr1900 { get; set; }
        public int DagType { get; set; }
        public int Ukedag { get; set; }
    }
}
