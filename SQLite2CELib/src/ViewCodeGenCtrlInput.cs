/*
 * Carries the input for view code generation: the views, each a name plus its SQL query, the
 * directory for the generated files and the path to the entity class source.
 */
using System;
using System.Collections.Generic;

namespace SQLite2CELib
{
    public struct ViewInfo : IEquatable<ViewInfo>
    {
        public string ViewQuery
        {
            get;
            set;
        }

        public string ViewName
        {
            get;
            set;
        }

        /// <summary>
        /// Two views are equal only when both name and query match, compared ordinally.
        /// </summary>
        public bool Equals(ViewInfo other)
        {
            return other.ViewName == ViewName && other.ViewQuery == ViewQuery;
        }

        public override bool Equals(object obj)
        {
            // Null and boxed values of any other type compare unequal.
            if (!(obj is ViewInfo))
                return false;

            return this.Equals((ViewInfo)obj);
        }

    }

    public struct ViewCodeGenCtrlInput
    {
        public List<ViewInfo> Views
        {
            get;
            set;
        }

        public string DirectoryForViewCsFile
        {
            get;
            set;
        }

        public string LocationOfSqlMetalClasses
        {
            get;
            set;
        }

    }
}
