/*
 * Holds one time registration as GetTReg returns it and SaveTReg takes it: employee, day, Tid,
 * type, the values Tab2 to Tab9 with their names, a comment and three flags, of which KanEndre and
 * ErAttestert come back as 0 or 1 in the tests.
 */
namespace RenvaRel
{
    public class TReg
    {
        public int Tid { get; set; }
        public int DagNr1900 { get; set; }
        /// <summary>
        /// Null when SaveTReg should create a new stamping.
        /// </summary>
        public int? StemplingID { get; set; }
        public string AnsattNr { get; set; }
        public string Type { get; set; }
        public string Tab2 { get; set; }
        public string Tab3 { get; set; }
        public string Tab4 { get; set; }
        public string Tab5 { get; set; }
        public string Tab6 { get; set; }
        public string Tab7 { get; set; }
        public string Tab8 { get; set; }
        public string Tab9 { get; set; }
        public string Tab2Navn { get; set; }
        public string Tab3Navn { get; set; }
        public string Tab4Navn { get; set; }
        public string Tab5Navn { get; set; }
        public string Tab6Navn { get; set; }
        public string Tab7Navn { get; set; }
        public string Tab8Navn { get; set; }
        public string Tab9Navn { get; set; }
        public string Kommentar { get; set; }
        public int KanEndre { get; set; }
        public int KanAttestere { get; set; }
        public int ErAttestert { get; set; }
    }
}
