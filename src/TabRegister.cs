/*
 * Holds a register number with its type, name and sort text.
 */
using System;

namespace RenvaRel
{
    public class TabRegister
    {
        public int Register { get; set; }

        public string Type { get; set; }

        public string Navn { get; set; }

        public string Sortering { get; set; }
    }
}
