/*
 * Turns SQL view definitions into generated C# classes. GenerateClassForView empties a temp
 * folder, compiles the entity class source into a DLL there, and then processes each view. It
 * parses each view's query as T-SQL and converts its SELECT into LINQ against the compiled types,
 * passing each successful result to ViewCodeGenerator. A parse or conversion failure that returns
 * null is reported on the console and skips only that view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Data.Schema.ScriptDom;
using Microsoft.Data.Schema.ScriptDom.Sql;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace SQLite2CELib
{
    public class ViewCodeGeneratorController
    {
        /// <summary>
        /// Subfolder of the user's temp path that holds the compiled entity assemblies; it is
        /// emptied at the start of each run.
        /// </summary>
        private const string _folderLocForAssemblies = "SqlToLinqConverter";

        public void GenerateClassForView(ViewCodeGenCtrlInput inputs)
        {
            // Must run before compiling, because the new DLL is written into this folder and
            // clearing it afterwards would delete that DLL.
            ManageFolderWithAssemblies();
            var assemblyLocation = GenerateAssemblyFromSqlMetalClasses(inputs);

            // Entity classes that did not compile leave no view to convert.
            if (inputs.Views != null && assemblyLocation != null)
            {
                foreach (var currentView in inputs.Views)
                {
                    var sqlToLinqConverterOutput = ConvertSqlToLinq(assemblyLocation, currentView);
                    // A null result means the view could not be parsed or converted, which has
                    // already been reported, so no file is written for it.
                    if (sqlToLinqConverterOutput != null)
                    {
                        GenerateClassFile(assemblyLocation, inputs, currentView, sqlToLinqConverterOutput);
                    }
                }
            }
        }

        /// <summary>
        /// Packs the output directory, the converted LINQ, the view name and the compiled assembly
        /// path for ViewCodeGenerator.
        /// </summary>
        private void GenerateClassFile(string assemblyLocation, ViewCodeGenCtrlInput inputs, ViewInfo currentView, GeneratedLinqInfo sqlToLinqConverterOutput)
        {
            var viewCodeGeneratorInputs = new ViewCodeGeneratorInputs
            {
                ClassLocation = inputs.DirectoryForViewCsFile,
                LinqQuery = sqlToLinqConverterOutput,
                NameOfView = currentView.ViewName,
                SqlMetalCodeAssemblyLoc = assemblyLocation,
            };

            new ViewCodeGenerator().GenerateClass(viewCodeGeneratorInputs);
        }

        private GeneratedLinqInfo ConvertSqlToLinq(string assemblyLocation, ViewInfo currentView)
        {
            GeneratedLinqInfo linqStatement = null;

            Console.WriteLine("===========================================");
            Console.WriteLine("Converting view - " + currentView.ViewName);

            // Each view builds its own schema helper, which loads the compiled assembly from its
            // path.
            var schemaHelper = GetTableSchemaHelperInst(assemblyLocation);
            IList<ParseError> parseErrors = null;
            // With quoted identifiers off, double-quoted text parses as string literals rather
            // than as identifiers.
            var initialQuotedIdentifiers = false;

            var parser = new TSql100Parser(initialQuotedIdentifiers);
            var sr = new StringReader(currentView.ViewQuery);
            var parseReturn = parser.Parse(sr, out parseErrors);
            var scriptObj = parseReturn as TSqlScript;
            // Any parse error rejects the view, even when a script object was still produced.
            if (scriptObj == null || parseErrors.Count > 0)
            {
                Console.WriteLine("Could not parse view - " + currentView.ViewName);
                foreach (var error in parseErrors)
                {
                    Console.WriteLine("Errors were - " + error.Message);
                }
                return null;
            }

            // Every SELECT in every batch is converted, but linqStatement keeps only the last
            // one's result. A view with several SELECTs therefore yields the final SELECT's LINQ,
            // or null if that SELECT failed.
            foreach (TSqlBatch batch in scriptObj.Batches)
            {
                foreach (TSqlStatement sqlStatement in batch.Statements)
                {
                    if (sqlStatement is SelectStatement)
                    {
                        var buildLinqForSelectStatement = new BuildLinqForSelectStatement();
                        Errors currentErrors;
                        // GenerateLinq signals failure by returning null and putting its messages
                        // in currentErrors.
                        linqStatement = buildLinqForSelectStatement.GenerateLinq(sqlStatement as SelectStatement, schemaHelper, out currentErrors);
                        if (linqStatement == null)
                        {
                            Console.WriteLine("Could not convert view - " + currentView.ViewName);
                            if (currentErrors != null && currentErrors.ErrorMessages != null)
                            {
                                foreach (var error in currentErrors.ErrorMessages)
                                {
                                    Console.WriteLine("Errors were - " + error);
                                }
                            }
                        }
                    }
                }
            }

            Console.WriteLine("===========================================");

            return linqStatement;
        }

        /// <summary>
        /// Compiles the entity class source into a DLL with a new GUID name in the temp folder and
        /// returns that path, or null, with the compiler's errors on the console, when it fails.
        /// </summary>
        private string GenerateAssemblyFromSqlMetalClasses(ViewCodeGenCtrlInput inputs)
        {
            var csProvider = new CSharpCodeProvider();

            var compileParams = new CompilerParameters();
            // The entity source is compiled against only these framework assemblies; a type it
            // needs from any other assembly makes compilation fail.
            compileParams.ReferencedAssemblies.Add("System.dll");
            compileParams.ReferencedAssemblies.Add("System.Data.dll");
            compileParams.ReferencedAssemblies.Add("System.Core.dll");
            compileParams.ReferencedAssemblies.Add("System.Data.DataSetExtensions.dll");
            compileParams.ReferencedAssemblies.Add("System.Data.Linq.dll");
            compileParams.GenerateExecutable = false;
            // The DLL has to exist on disk at OutputAssembly, because TableSchemaHelper later
            // loads it by that path.
            compileParams.GenerateInMemory = false;
            // A new GUID name gives every compilation its own file inside the assembly folder.
            compileParams.OutputAssembly = Path.Combine(Path.GetTempPath(), _folderLocForAssemblies, Guid.NewGuid() + ".dll");

            var results = csProvider.CompileAssemblyFromFile(compileParams, inputs.LocationOfSqlMetalClasses);
            // Only errors are printed; warnings are filtered out and do not stop the path from
            // being returned.
            foreach (var error in results.Errors.Cast<CompilerError>().Where(eachError => !eachError.IsWarning))
            {
                Console.WriteLine("Could not compile entity classes - " + error);
            }
            return results.Errors.HasErrors ? null : compileParams.OutputAssembly;
        }

        private TableSchemaHelper GetTableSchemaHelperInst(string locationOfAssembly)
        {
            var schemaHelper = new TableSchemaHelper();
            schemaHelper.Initialize(locationOfAssembly);
            return schemaHelper;
        }

        /// <summary>
        /// Creates the temp assembly folder if it is missing, then deletes the files directly in
        /// it; subfolders are left alone.
        /// </summary>
        private void ManageFolderWithAssemblies()
        {
            string folderWithAssemblies = Path.Combine(Path.GetTempPath(), _folderLocForAssemblies);
            if (!Directory.Exists(folderWithAssemblies))
            {
                Directory.CreateDirectory(folderWithAssemblies);
            }

            DeleteAllFilesInDir(folderWithAssemblies);
        }

        private void DeleteAllFilesInDir(string dirLocation)
        {
            var filesInDir = Directory.GetFiles(dirLocation);
            if (filesInDir == null || filesInDir.Count() == 0)
                return;

            foreach (var eachFile in filesInDir)
            {
                File.Delete(eachFile);
            }
        }


    }
}
