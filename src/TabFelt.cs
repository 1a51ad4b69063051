/*
 * Describes one field for display, whose Width and Key properties return text fragments that each
 * start with a comma, for appending to a column definition.
 */
namespace RenvaRel
{
    public class TabFelt
    {
        public TabFelt()
        {
            // List holds the text "false", not a bool.
            this.List = "false";
        }

        public string Felt { get; set; }
        public string Navn { get; set; }

        public string List { get; set; }

        public string Width
        {
            get
            {
                // Only Nr gets 25% and Navn 65%; other fields return empty, so nothing is
                // appended.
                if (this.Felt == "Nr")
                {
                    return ", width:'25%'";
                }
                else if (this.Felt == "Navn")
                {
                    return ", width:'65%'";
                }
                return "";
            }
        }

        public string Key
        {
            get
            {
                // Only the Nr field is marked as the key.
                if (this.Felt == "Nr")
                {
                    return ", key:true";
                }
                return "";
            }
        }
    }
}
