/*
 * Holds three conversion settings whose constructor defaults are a maximum nchar length of 500,
 * integer type name "bigint" and default data type name "image".
 */
namespace SQLite2CELib
{
    public class ConverterSettings
    {    
        #region Properties

        public int MaxNCharLength { get; set; }
        public string IntegerTypeName { get; set; }
        public string DefaultDataTypeName { get; set; }
        #endregion


        #region Constructors

        public ConverterSettings()
        {
            MaxNCharLength = 500;
            IntegerTypeName = "bigint";
            DefaultDataTypeName = "image";
        } 

        #endregion
    }
}
