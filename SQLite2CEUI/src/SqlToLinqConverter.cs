/*
 * Turns a chosen SQLite file into an .sdf database and a generated C# source file, compiles that
 * source into a DLL, and then translates typed SQL SELECT statements into LINQ against it. The
 * Select button empties the temp folder and starts the background worker with the file path. The
 * worker runs the Converter, compiles the .cs file it expects beside the .sdf, and stores the DLL
 * path in _assemblyLoc. The completion handler reports the outcome and opens the Query tab.
 * Convert is refused until _assemblyLoc is set; it then parses the SQL and hands each SELECT, with
 * a TableSchemaHelper loaded from that DLL, to BuildLinqForSelectStatement.
 */
using SQLite2CELib;
using Microsoft.Data.Schema.ScriptDom.Sql;
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;

namespace SQLite2CEUI
{
    public partial class SqlToLinqConverter : Form
    {
        private const string _fileGenInProgress = "Please wait while the tool processes the database..!";
        private const string _fileGenSuccess = "Database processed successfully!";
        private const string _fileGenError = "Error processing database!";

        /// <summary>
        /// Path of the compiled DLL; empty means no database is ready. It is written on the worker
        /// thread and read by btnConvert_Click on the UI thread.
        /// </summary>
        private string _assemblyLoc;
        public SqlToLinqConverter()
        {
            InitializeComponent();
            // The folder must exist before the worker writes the .sdf, .cs and DLL into it; if it
            // already exists, files left by an earlier session are removed.
            InitTempFileLocation();
        }

        /// <summary>
        /// Recomputed on each access, so every step sees the same fixed subfolder of the user's
        /// temp path, e.g. %TEMP%\SqlToLinqConverter.
        /// </summary>
        private string FileStorageLoc
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "SqlToLinqConverter");
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            var dialogResult = chooseSQLiteFileDialog.ShowDialog();
            if (dialogResult == DialogResult.OK)
            {
                txtSQLiteFilePath.Text = chooseSQLiteFileDialog.FileName;
            }
        }

        private void btnSelect_Click(object sender, EventArgs e)
        {
            try
            {
                // A run still in progress keeps its files and its worker.
                if (SQLiteDbConverter.IsBusy)
                {
                    return;
                }
                lblStatus.Text = string.Empty;
                // Cleared before the empty-path check, so even a click with no file chosen makes
                // Convert refuse until a later run succeeds.
                _assemblyLoc = string.Empty;

                if (string.IsNullOrWhiteSpace(txtSQLiteFilePath.Text))
                {
                    return;
                }
                lblStatus.Text = _fileGenInProgress;

                // Removes the outputs of the previous run before the new one writes files with the
                // same base names.
                this.DeleteAllFilesInDir(this.FileStorageLoc);

                //Call the BG worker here to generate the SQL metal classes; it is handed the path, since
                //it may not read the text box from its own thread.
                SQLiteDbConverter.RunWorkerAsync(txtSQLiteFilePath.Text);
                
            }
            catch (Exception ex)
            {
                lblStatus.Text = _fileGenError;
                MessageBox.Show(@"Error processing database - " + ex.Message);
            }
        }

        private void InitTempFileLocation()
        {
            if (!Directory.Exists(FileStorageLoc))
            {
                Directory.CreateDirectory(FileStorageLoc);
            }
            else
            {
                DeleteAllFilesInDir(FileStorageLoc);
            }
        }

        private void DeleteAllFilesInDir(string dirLocation)
        {
            var filesInDir = Directory.GetFiles(dirLocation);
            if (filesInDir != null && filesInDir.Count() > 0)
            {
                foreach (var item in filesInDir)
                {
                    // A file that throws UnauthorizedAccessException is left in place and the rest
                    // are still deleted.
                    try
                    {
                        File.Delete(item);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Compiles the generated data classes into a uniquely named DLL in the temp folder and
        /// returns its path. A new GUID name avoids clashing with an assembly that is still held
        /// open from an earlier run. Compile errors are thrown.
        /// </summary>
        private string GenerateAssemblyFromSqlMetalClasses(string sqlMetalClassLocation)
        {
            CSharpCodeProvider provider = new CSharpCodeProvider();
            CompilerParameters compilerParameters = new CompilerParameters();
            compilerParameters.ReferencedAssemblies.Add("System.dll");
            compilerParameters.ReferencedAssemblies.Add("System.Data.dll");
            compilerParameters.ReferencedAssemblies.Add("System.Core.dll");
            compilerParameters.ReferencedAssemblies.Add("System.Data.DataSetExtensions.dll");
            compilerParameters.ReferencedAssemblies.Add("System.Data.Linq.dll");
            compilerParameters.GenerateExecutable = false;
            compilerParameters.GenerateInMemory = false;
            // A fresh name per run, e.g. 3f2a...e1.dll, so the new output never has to overwrite
            // an earlier DLL.
            compilerParameters.OutputAssembly = Path.Combine(this.FileStorageLoc, Guid.NewGuid() + ".dll");
            CompilerResults results = provider.CompileAssemblyFromFile(compilerParameters, sqlMetalClassLocation);
            if (results.Errors.HasErrors)
            {
                // Only errors, not warnings, go into the message, one CompilerError per line.
                throw new InvalidOperationException(string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Where(error => !error.IsWarning)));
            }
            return compilerParameters.OutputAssembly;
        }

        private void btnConvert_Click(object sender, EventArgs e)
        {
            Errors errors = null;
            if (string.IsNullOrWhiteSpace(_assemblyLoc))
            {
                MessageBox.Show("Please configure the database before coverting SQL Query to LINQ.", "Error");
                return;
            }

            var useQuotedIdentifier = false; 
            // With quoted identifiers off, double-quoted text is read as a string literal rather
            // than a column or table name.
            TSql100Parser parser = new TSql100Parser(useQuotedIdentifier);
            try
            {
                txtLINQQuery.Text = string.Empty;
                IList<Microsoft.Data.Schema.ScriptDom.ParseError> errs;
                var frag = parser.Parse(new StringReader(txtSqlQuery.Text), out errs);
                // Only the first parse error is shown; no conversion is attempted when any exist.
                if (errs.Count > 0)
                {
                    txtLINQQuery.Text = @"Error in converting SQL Query. Details are - " + errs[0].Message;
                    return;
                }

                var helper = new TableSchemaHelper();
                // The helper takes its table and column information from the DLL built by the
                // worker.
                helper.Initialize(_assemblyLoc);
                
                // Parse errors are shown above. If the result is not a TSqlScript, fragment is null
                // and the loop throws into the catch below.
                TSqlScript fragment = frag as TSqlScript;
                foreach (TSqlBatch batch in fragment.Batches)
                {
                    foreach (TSqlStatement statement in batch.Statements)
                    {
                        // Statements other than SELECT are skipped without any message.
                        if (statement is SelectStatement)
                        {
                            var builder = new BuildLinqForSelectStatement();
                            var generatedLinq = builder.GenerateLinq(statement as SelectStatement, helper, out errors);
                            if (generatedLinq != null)
                            {
                                // Each SELECT replaces the whole text, so with two SELECTs only
                                // the second one's LINQ stays visible, followed by its error
                                // messages; the first statement's messages are also lost if the
                                // second yields LINQ.
                                txtLINQQuery.Text = generatedLinq.Linq.ToString();
                            }
                            if (errors != null)
                            {
                                foreach (var item in errors.ErrorMessages)
                                {
                                    txtLINQQuery.AppendText(Environment.NewLine);
                                    txtLINQQuery.AppendText(item);                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                txtLINQQuery.Text = @"Error in converting SQL Query. Details are - " + ex.Message;
            }
        }

        private void SQLiteDbConverter_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The path comes from btnSelect_Click as the worker argument.
                string liteDbPath = (string)e.Argument;
                string filenameToUse = Path.GetFileNameWithoutExtension(liteDbPath);
                string sdfLocation = Path.Combine(this.FileStorageLoc, filenameToUse + ".sdf");

                Converter converter = new Converter();
                // Views and triggers are skipped, table data is copied, and an existing .sdf of
                // the same name is overwritten.
                converter.Init(
                    isVerbose: false,
                    skipViews: true,
                    inPath: liteDbPath,
                    outPath: sdfLocation,
                    reportPath: string.Empty,
                    settingsPath: string.Empty,
                    overwriteOutput: true,
                    skipTriggers: true,
                    skipData: false);

                converter.Convert();
                // The source file is expected under the database's base name, e.g. shop.sqlite
                // gives shop.sdf and shop.cs in the temp folder.
                _assemblyLoc = 
                    GenerateAssemblyFromSqlMetalClasses(Path.Combine(this.FileStorageLoc, filenameToUse + ".cs"));

                // Every exception is caught in this method, so Result is always set to a bool
                // before the completion handler casts it.
                e.Result = true;
            }
            catch (Exception ex)
            {
                e.Result = false;
                MessageBox.Show("Error generating necessary files - " + ex.Message);
            }            
        }

        private void SQLiteDbConverter_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread, so the label and tab can be updated directly here.
            if ((bool)e.Result)
            {
                this.lblStatus.Text = _fileGenSuccess;
                // Index 1 is the Query tab, where Convert can now use the new DLL.
                this.tabSqlToLinqConverter.SelectedIndex = 1;
            }
            else
            {
                this.lblStatus.Text = _fileGenError;
            }
        }

    }
}
