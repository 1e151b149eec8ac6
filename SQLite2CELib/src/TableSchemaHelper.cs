/*
 * Looks up entity classes and their properties by reflection over an assembly loaded from a file
 * path. Initialize must run first, because every lookup reads the stored assembly. Each lookup
 * enumerates all of the assembly's types afresh. Property and table-to-class matching ignore case,
 * but GetTypeInfoByName does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data.Linq;

namespace SQLite2CELib
{
    public class TableSchemaHelper
    {
        private Assembly _assembly;

        /// <summary>
        /// Assembly.LoadFile loads from the exact path given; calling this again switches which
        /// assembly later lookups read.
        /// </summary>
        public void Initialize(string locationOfEntityClassAssembly)
        {
            _assembly = Assembly.LoadFile(locationOfEntityClassAssembly);
        }

        /// <summary>
        /// Keys each type by its name and stores the first of its properties whose name equals the
        /// column, ignoring case. For example, column "id" matching Customer.Id and Order.ID gives
        /// two entries, Customer with Id and Order with ID, each with that property's type. A
        /// column found on no type gives an empty dictionary.
        /// </summary>
        public Dictionary<string, PropertyDetails> GetClassNameAndTypeInfo(string columnName)
        {
            var allAssemblyTypes = _assembly.GetTypes();
            Dictionary<string, PropertyDetails> foundPropertyDetails = new Dictionary<string, PropertyDetails>();
            PropertyInfo foundProperty;
            foreach (var possibleType in allAssemblyTypes)
            {
                PropertyInfo[] allPropertiesOnType = possibleType.GetProperties();
                foundProperty =
                    allPropertiesOnType.Where(
                                              eachProperty =>
                                              string.Compare(eachProperty.Name, columnName, StringComparison.OrdinalIgnoreCase) ==
                                              0).FirstOrDefault();
                if (foundProperty != null)
                {
                    // Dictionary.Add throws ArgumentException if two matching types in different
                    // namespaces share the same simple name.
                    foundPropertyDetails.Add(possibleType.Name.Replace(" " , string.Empty), new PropertyDetails
                                                                                {
                                                                                    Name = foundProperty.Name,
                                                                                    TypeInfo = foundProperty.PropertyType
                                                                                });
                }
            }

            return foundPropertyDetails;
        }

        /// <summary>
        /// Matches the simple type name exactly and with case; returns null when nothing matches.
        /// </summary>
        public Type GetTypeInfoByName(string typeName)
        {
            var allAssemblyTypes = _assembly.GetTypes();
            return allAssemblyTypes.Where(eachType => eachType.Name == typeName).FirstOrDefault();
        }

        public string GetClassNameForTableName(string tableName)
        {
            var allAssemblyTypes = _assembly.GetTypes();
            // Spaces are stripped from the table name before a case-insensitive compare, so "order
            // details" finds a class named OrderDetails; the class's own spelling is returned, or
            // null.
            return allAssemblyTypes.Where(eachType => string.Compare(eachType.Name, tableName.Replace(" " , string.Empty), StringComparison.InvariantCultureIgnoreCase) == 0).Select(eachType => eachType.Name)
                                                                                                                              .FirstOrDefault();
        }
    }
}
