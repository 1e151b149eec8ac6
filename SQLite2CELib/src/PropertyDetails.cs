/*
 * Holds one property's name and CLR type, as found by reflection.
 */
using System;

namespace SQLite2CELib
{
    public class PropertyDetails
    {
        public string Name
        {
            get;
            set;
        }
        public Type TypeInfo
        {
            get;
            set;
        }
    }
}
