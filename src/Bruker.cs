/*
 * Holds an employee's AnsattNr and UserLevel, as GetBruker returns them.
 */
namespace RenvaRel
{
    public class Bruker
    {
        public string AnsattNr { get; set; }
        public int UserLevel { get; set; }
    }
}
