/*
 * Property bag for one record: an integer id, a number and name as text, a nullable short active
 * flag and 25 further text fields, VF1 to VF25.
 */
namespace RenvaRel
{
    public class Tab
    {
        /// <summary>
        /// Names must equal the source column names, because ToListCollection matches them exactly.
        /// </summary>
        public int TID { get; set; }
        public string Nr { get; set; }
        /// <summary>
        /// STab cuts this to 40 characters.
        /// </summary>
        public string Navn { get; set; }
        /// <summary>
        /// Nullable, so a DBNull cell, which ToListCollection skips, leaves it null rather than 0.
        /// </summary>
        public short? Aktiv { get; set; }
        /// <summary>
        /// Each VF field is set only when a column with the same name exists; otherwise it stays
        /// null.
        /// </summary>
        public string VF1 { get; set; }
        public string VF2 { get; set; }
        public string VF3 { get; set; }
        public string VF4 { get; set; }
        public string VF5 { get; set; }
        public string VF6 { get; set; }
        public string VF7 { get; set; }
        public string VF8 { get; set; }
        public string VF9 { get; set; }
        public string VF10 { get; set; }
        public string VF11 { get; set; }
        public string VF12 { get; set; }
        public string VF13 { get; set; }
        public string VF14 { get; set; }
        public string VF15 { get; set; }
        public string VF16 { get; set; }
        public string VF17 { get; set; }
        public string VF18 { get; set; }
        public string VF19 { get; set; }
        public string VF20 { get; set; }
        public string VF21 { get; set; }
        public string VF22 { get; set; }
        public string VF23 { get; set; }
        public string VF24 { get; set; }
        public string VF25 { get; set; }
    }
}
