/*
 * Holds one setting name paired with its value as text.
 */
namespace RenvaRel.Models
{
    public class Systemopppsett
    {
        public string Instilling { get; set; }
        public string verdi { get; set; }
    }
}
