/*
 * Writes a C# source file for a view. The file holds a class named after the view with spaces
 * removed, with one field and one get/set property per selected column. It also holds a
 * GetResults(context) method whose body returns the generated LINQ query, with every "select new"
 * turned into "select new ViewName" so that rows are built as that class. The data context type is
 * found by loading the given assembly and picking a type that derives directly from DataContext.
 * The class is built with CodeDOM, prefixed with fixed using lines, and written to ClassLocation
 * as ViewName.cs.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace SQLite2CELib
{
    /// <summary>
    /// Carries everything GenerateClass needs. Being a struct, it is copied when passed, so changes
    /// the generator makes to its copy never reach the caller's value.
    /// </summary>
    public struct ViewCodeGeneratorInputs
    {
        private GeneratedLinqInfo linqQuery;
        private string nameOfView;
        /// <summary>
        /// Path of the assembly that is searched for the data context type.
        /// </summary>
        private string sqlMetalCodeAssemblyLoc;
        /// <summary>
        /// Folder the generated .cs file is written into.
        /// </summary>
        private string classLocation;

        public GeneratedLinqInfo LinqQuery
        {
            get { return linqQuery; }
            set { linqQuery = value; }
        }

        public string NameOfView
        {
            get { return nameOfView; }
            set { nameOfView = value; }
        }

        public string SqlMetalCodeAssemblyLoc
        {
            get { return sqlMetalCodeAssemblyLoc; }
            set { sqlMetalCodeAssemblyLoc = value; }
        }

        public string ClassLocation
        {
            get { return classLocation; }
            set { classLocation = value; }
        }
    }

    public class ViewCodeGenerator
    {
        private const string _bracingStyle = "C";
        private const string _viewResultClassName = "{0}Result";
        /// <summary>
        /// These are written verbatim at the top of the file, one per line, because generating a
        /// lone type through CodeDOM emits no using directives.
        /// </summary>
        private string[] _requiredImportStatements;
        ViewCodeGeneratorInputs _input;

        public ViewCodeGenerator()
        {
            _requiredImportStatements = new string[] {
            "using System;",
            "using System.Collections.Generic;",
            "using System.ComponentModel;",
            "using System.Data;",
            "using System.Data.Linq;",
            "using System.Data.Linq.Mapping;",
            "using System.Linq;",
            "using System.Linq.Expressions;",
            "using System.Reflection;"
        };
        }

        /// <summary>
        /// _input must be set first, because every other method reads it. Spaces are stripped from
        /// the view name so that it can serve as a class name and a file name; only the copy in
        /// _input changes.
        /// </summary>
        public void GenerateClass(ViewCodeGeneratorInputs codeGenInputs)
        {
            _input = codeGenInputs;
            _input.NameOfView = codeGenInputs.NameOfView.Replace(" ", string.Empty);
            StringBuilder importStatements = this.GetImportStatements();
            StringBuilder classWithLinqQuery;
            // The query text is taken from the argument, but the class name inserted into it is
            // the spaceless one.
            string linqQueryWithLinqOutputDsName = this.AppendLinqOutputDsToQuery(codeGenInputs.LinqQuery.Linq, _input.NameOfView);
            classWithLinqQuery = this.GenerateClassWithLinq(linqQueryWithLinqOutputDsName);
            this.SaveCodeToCsFile(importStatements, classWithLinqQuery);
        }

        private StringBuilder GetImportStatements()
        {
            StringBuilder importStatements = new StringBuilder();
            foreach (string importStatement in _requiredImportStatements)
            {
                importStatements.Append(importStatement);
                importStatements.Append(Environment.NewLine);
            }
            return importStatements;
        }

        /// <summary>
        /// Appends the LinqOutput(DS) to query.
        /// This is done because while Deserialzing the datatable, 
        /// it would not be possible to differentiate between two anonymous
        /// type staments. So add a dummy class with the anonymous select query.
        /// </summary>
        private string AppendLinqOutputDsToQuery(StringBuilder linq, string linqOutputDsClassName)
        {
            string searchPattern = "select new";
            string linqQueryWithLinqOutputDsName = linq.ToString();
            // The search ignores case and resumes just past each match, so every "select new" gets
            // the name once. With view Orders, "select new { a = x.a }" becomes "select new Orders
            // { a = x.a }".
            int index = linqQueryWithLinqOutputDsName.IndexOf(searchPattern, StringComparison.OrdinalIgnoreCase);
            while (index != -1)
            {
                linqQueryWithLinqOutputDsName = linqQueryWithLinqOutputDsName.Insert(index + searchPattern.Length, " " + linqOutputDsClassName + " ");
                index = linqQueryWithLinqOutputDsName.IndexOf(searchPattern, index + searchPattern.Length, StringComparison.OrdinalIgnoreCase);
            }
            return linqQueryWithLinqOutputDsName;
        }



        private StringBuilder GenerateClassWithLinq(string linqQueryWithLinqOutputDsName)
        {
            // Properties are added first and GetResults second, which is the order the generated
            // class lists its members in.
            CodeTypeDeclaration viewClass = new CodeTypeDeclaration(_input.NameOfView);
            this.AddPropertiesToClassWithLinq(ref viewClass);
            this.AddMethodWithLinqQuery(linqQueryWithLinqOutputDsName, ref viewClass);
            return this.GenerateCode(viewClass);
        }

        private void AddMethodWithLinqQuery(string linqQueryWithLinqOutputDsName, ref CodeTypeDeclaration viewClass)
        {
            // The context parameter's type is this name, which is empty if no data context type
            // was found.
            string dataContextClassName = this.FindDataContextClassName();
            CodeMemberMethod runMethod = new CodeMemberMethod();
            runMethod.Name = "GetResults";
            // Public and non-virtual; the return type is IEnumerable of the view class.
            runMethod.Attributes = MemberAttributes.Final | MemberAttributes.Public;
            var linqOutputTypeName = "IEnumerable<" + _input.NameOfView + ">";
            runMethod.ReturnType = new CodeTypeReference(linqOutputTypeName, CodeTypeReferenceOptions.GenericTypeParameter);

            CodeParameterDeclarationExpression contextParamExp = new CodeParameterDeclarationExpression();
            contextParamExp.Name = "context";
            contextParamExp.Type = new CodeTypeReference(dataContextClassName, CodeTypeReferenceOptions.GenericTypeParameter);
            runMethod.Parameters.Add(contextParamExp);

            CodeSnippetExpression returnExp = new CodeSnippetExpression();
            // Splitting on newlines lets the first line carry "return" while every later line gets
            // two tabs, so a query of two lines becomes "return from ..." followed by a
            // tab-indented "select new V {...}".
            var querySplittedByNewline = linqQueryWithLinqOutputDsName.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            var splittedQueryCount = querySplittedByNewline.Count();
            for (var i = 0; i < splittedQueryCount; i++)
            {
                if (i == 0)
                {
                    returnExp.Value = "return " + querySplittedByNewline[i];
                }
                else
                {
                    returnExp.Value += Environment.NewLine;
                    returnExp.Value += "\t\t" + querySplittedByNewline[i];
                }
            }

            // Adding an expression to a statement collection wraps it in an expression statement,
            // so the generator ends it with a semicolon.
            runMethod.Statements.Add(returnExp);
            viewClass.Members.Add(runMethod);
        }

        private void AddPropertiesToClassWithLinq(ref CodeTypeDeclaration viewClass)
        {
            // Adds one backing field and one property per entry, both of the entry's TypeInfo
            // type: column Id gives field _Id and property Id.
            foreach (var selectedColumns in _input.LinqQuery.PropertyNameAndTypeInfo)
            {
                CodeMemberField field = new CodeMemberField();
                field.Type = new CodeTypeReference(selectedColumns.Value.TypeInfo);
                field.Name = "_" + selectedColumns.Key;

                viewClass.Members.Add(field);

                CodeMemberProperty newProperty = new CodeMemberProperty();
                newProperty.Type = new CodeTypeReference(selectedColumns.Value.TypeInfo);
                newProperty.Name = selectedColumns.Key;
                newProperty.HasGet = true;
                newProperty.HasSet = true;
                newProperty.Attributes = MemberAttributes.Final | MemberAttributes.Public;

                // The snippets become the getter and setter bodies, and each gets a semicolon once
                // it is wrapped as a statement.
                newProperty.GetStatements.Add(new CodeSnippetExpression("return " + field.Name));
                newProperty.SetStatements.Add(new CodeSnippetExpression(field.Name + " = value"));

                viewClass.Members.Add(newProperty);
            }
        }

        private void SaveCodeToCsFile(StringBuilder importStatements, StringBuilder classWithLinqQuery)
        {
            // FileMode.Create replaces any existing file with the same name.
            var csFile = Path.Combine(_input.ClassLocation, _input.NameOfView + ".cs");
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                fs = new FileStream(csFile, FileMode.Create);
                sw = new StreamWriter(fs);
                sw.WriteLine(importStatements.ToString());
                sw.WriteLine(classWithLinqQuery.ToString());
            }
            finally
            {
                // Closing the writer also closes the stream, so the later Close and Dispose on the
                // stream have nothing left to do.
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        private string FindDataContextClassName()
        {
            Type dataContextType = null;
            // Loads the assembly into the process and checks each type's direct base against
            // System.Data.Linq.DataContext. If several types match, the last one in GetTypes order
            // wins; if none does, an empty string is returned.
            Assembly dataModelAssembly = Assembly.LoadFrom(_input.SqlMetalCodeAssemblyLoc);
            Type[] types = dataModelAssembly.GetTypes();
            var dataContextFullName = typeof(System.Data.Linq.DataContext).FullName;
            foreach (Type t in types)
            {
                if (t.BaseType != null && t.BaseType.FullName == dataContextFullName)
                {
                    dataContextType = t;
                }
            }
            return dataContextType != null ? dataContextType.Name : string.Empty;
        }

        /// <summary>
        /// Generates only the type declaration, with braces on their own lines and three-space
        /// indents, written into a StringBuilder through a writer that uses the invariant culture.
        /// </summary>
        private StringBuilder GenerateCode(CodeTypeDeclaration classToBeEmbedded)
        {
            CodeGeneratorOptions options = new CodeGeneratorOptions();
            options.BracingStyle = _bracingStyle;
            options.IndentString = "   ";
            CodeDomProvider csProvider = new CSharpCodeProvider();
            StringBuilder result = new StringBuilder();
            StringWriter writer = new StringWriter(result, System.Globalization.CultureInfo.InvariantCulture);
            csProvider.GenerateCodeFromType(classToBeEmbedded, writer, options);
            return result;
        }
    }
}
