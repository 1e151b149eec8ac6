/*
 * Pairs the generated LINQ text with the map from output property names to type details, storing
 * the references it is given; ViewCodeGenerator reads the text for the method body and the map for
 * the class properties.
 */
using System.Collections.Generic;
using System.Text;

namespace SQLite2CELib
{
    public class GeneratedLinqInfo
    {
        private StringBuilder _linq;
        private Dictionary<string, PropertyDetails> _propertyNameAndTypeInfo;

        public GeneratedLinqInfo(StringBuilder linq, Dictionary<string, PropertyDetails> propertyNameAndTypeInfo)
        {
            _linq = linq;
            _propertyNameAndTypeInfo = propertyNameAndTypeInfo;
        }

        public StringBuilder Linq
        {
            get { return _linq; }
        }

        public Dictionary<string, PropertyDetails> PropertyNameAndTypeInfo
        {
            get { return _propertyNameAndTypeInfo; }
        }
    }
}
