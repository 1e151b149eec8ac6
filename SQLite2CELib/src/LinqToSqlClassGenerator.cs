/*
 * Generates LINQ to SQL classes for a SQL CE database by running SqlMetal.exe, then edits the
 * generated source. Generate derives the class and file name from the database file name, writes
 * the code beside the database and returns only the file name. While SqlMetal runs, event handlers
 * append its output and error lines to the caller's report builder, reading the fields Generate
 * sets first. The edit comments out three constructors by copying the file line by line into a
 * temporary file and swapping that file in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Globalization;

namespace SQLite2CELib
{
    public class LinqToSqlClassGenerator
    {
        #region Constants

        /// <summary>
        /// Both paths are quoted so that paths containing spaces stay single arguments.
        /// </summary>
        private const string SqlMetalCmdFormat = "\"{0}\" /code:\"{1}\"";

        #endregion

        #region Fields

        private StringBuilder _sbReport;
        private bool _wantVerboseReport;

        #endregion

        #region Public Methods

        public string Generate(string ceDBPath, StringBuilder sbReport, bool wantVerboseReport)
        {
            _sbReport = sbReport;
            _wantVerboseReport = wantVerboseReport;
            // For "data\Orders.sdf" the class name is "Orders" and the generated file is
            // "Orders.cs" in the same folder.
            var contextClassName = ExtractCeDbFileName(ceDBPath);
            var fileNameWithExtn = contextClassName + ".cs";
            
            var ceDbDirName = ExtractCeDbDirName(ceDBPath);

            ExecCommand(string.Format(CultureInfo.InvariantCulture, SqlMetalCmdFormat, ceDBPath, Path.Combine(ceDbDirName, fileNameWithExtn)));

            CommentOutIncompatibleCtor(contextClassName, Path.Combine(ceDbDirName, fileNameWithExtn));

            return fileNameWithExtn;
        }

        #endregion

        #region Private Methods

        private void ExecCommand(string sqlMetalCommandArgs)
        {
            var procStartInfo = new ProcessStartInfo();
            // The relative path is resolved against the process's current working directory.
            procStartInfo.FileName = Path.Combine(".", "SqlMetal.exe");
            procStartInfo.Arguments = sqlMetalCommandArgs;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;
            procStartInfo.RedirectStandardInput = true;
            // Redirecting the streams requires UseShellExecute to be false.
            procStartInfo.UseShellExecute = false;

            using (Process process = new Process())
            {
                process.StartInfo = procStartInfo;
                process.ErrorDataReceived += cmd_Error;
                process.OutputDataReceived += cmd_DataReceived;
                process.EnableRaisingEvents = true;
                process.Start();

                // Asynchronous reads start only after Start, and WaitForExit then blocks with no
                // timeout. The exit code is not read, so a failed run shows only as error lines in
                // the report.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                process.WaitForExit();
            }
        }

        private void cmd_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // Normal output is reported only in verbose mode, while error lines are always
            // reported.
            if (!_wantVerboseReport) return;

            // A null Data marks the end of the stream; empty lines are skipped as well.
            if (string.IsNullOrEmpty(e.Data)) return;

            // Output and error lines arrive on separate threads.
            lock (_sbReport)
            {
                _sbReport.AppendLine("SqlMetal output: " + e.Data);
            }
        }

        private void cmd_Error(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;

            lock (_sbReport)
            {
                _sbReport.AppendLine("SqlMetal error: " + e.Data);
            }
        }

        private string ExtractCeDbFileName(string ceDbPath)
        {
            var fi = new FileInfo(ceDbPath);
            // Strips only the last extension, so "my.db.sdf" becomes "my.db". A name without a dot
            // gives -1, and Substring throws.
            return fi.Name.Substring(0,fi.Name.LastIndexOf(".",StringComparison.Ordinal));
        }

        private string ExtractCeDbDirName(string ceDbPath)
        {
            return new FileInfo(ceDbPath).DirectoryName;
        }

        private void CommentOutIncompatibleCtor(string className,string fileNameWithExtn)
        {
            // Each {0} becomes the class name. A line matches when it contains a signature
            // anywhere, ignoring case.
            var ctorSignatures = new List<string>
            {
                "public {0}(System.Data.IDbConnection connection)",
                "public {0}(string connection, System.Data.Linq.Mapping.MappingSource mappingSource)",
                "public {0}(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource)",
            };

            for (var index = 0; index < ctorSignatures.Count; index++)
            {
                ctorSignatures[index] = string.Format(CultureInfo.InvariantCulture, ctorSignatures[index], className);
            }

            var modifiedFileName = CreateFileWithCommentedCtor(fileNameWithExtn, ctorSignatures);
            // The original is deleted, and the edited temporary copy is moved into its place under
            // the same name.
            File.Delete(fileNameWithExtn);
            File.Move(modifiedFileName,fileNameWithExtn);
        }

        private string CreateFileWithCommentedCtor(string actualCodeFilePath, List<string> ctorSignatures)
        {
            // Commenting starts on a line that matches a signature and stops after the first line
            // containing "}", which is itself commented. The constructor header, its brace line
            // and a single-level body are therefore all commented out.
            var outsideIncompatibleCtor = true;
            // A GUID name keeps the temporary file from clashing with other files in the temp
            // folder.
            var tmpFileNameWithExtn = Guid.NewGuid() + ".cs";
            var modifiedCodeFilePath = Path.Combine(Path.GetTempPath(), tmpFileNameWithExtn);

            using (var fsInput = new FileStream(actualCodeFilePath, FileMode.Open))
            {
                using (var fsOutput = new FileStream(modifiedCodeFilePath, FileMode.Create))
                {
                    using (var sr = new StreamReader(fsInput))
                    {
                        using (var sw = new StreamWriter(fsOutput))
                        {
                            string readLine;

                            while (!sr.EndOfStream)
                            {
                                readLine = sr.ReadLine();

                                if (IsMatch(readLine, ctorSignatures))
                                {
                                    outsideIncompatibleCtor = false;
                                }

                                if (!outsideIncompatibleCtor)
                                {
                                    sw.WriteLine("//" + readLine);
                                }
                                else
                                {
                                    sw.WriteLine(readLine);
                                }

                                if (readLine.Contains("}"))
                                {
                                    outsideIncompatibleCtor = true;
                                }
                            }
                        }
                    }

                    // The reader and writer blocks have closed by this point, so the text is
                    // flushed before the caller deletes and moves files.
                    return modifiedCodeFilePath;
                }
            }
        }

        private bool IsMatch(string codeLine, List<string> ctorSignatures)
        {
            // Both sides are lowercased and also compared ignoring case; any signature found
            // anywhere in the line counts as a match.
            return ctorSignatures.Where(eachSignature => codeLine.ToLowerInvariant().IndexOf(eachSignature.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase) != -1).Count() > 0;
        }

        #endregion
    }
}
