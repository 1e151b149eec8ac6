using System;
using System.Text;
using SQLite2CELib;

namespace SQLite2CECmd
{
  /// <summary>
  /// Holds the parsed options. The defaults stay in effect for any option that is absent, because
  /// ParseArgs only ever sets fields to true or a path.
  /// </summary>
  class Program
  {
    static bool _wantVerboseReport = false;
    static bool _forceOverwrite = false;
    static string _liteDBPath = null;
    static string _ceDBPath = null;
    static string _reportPath = null;
    static string _settingsPath = null;
    static bool _skipViews = false;
    static bool _skipTriggers = false;
    static bool _skipData = false;

    static void Main(string[] args)
    {
      // Usage text is printed only when -i or -o is missing. Unknown options are never looked up,
      // so they are ignored silently.
      if (!ParseArgs(args))
      {
        Console.WriteLine(
          @"SQLite2CECmd: Converts SQLite database into SQL Server Compact Edition database.

Usage:

SQLite2CECmd [--v] [--f] [--sv] [--st] [--sd] -i=<input db file> -o=<output db file> [-r=<report file>] [-s=<settings file>]

where
--v: Produce verbose output report
--f: Overwrite output database if it already exists
--sv: skip views i.e. do not convert any views that may exist in the database
--st: skip triggers i.e. do not convert any triggers that may exist in the database
--sd: skip data i.e. do not convert any data that may exist in the database
-i: full path to input database file (SQLite database)
-o: full path to output database file (SQL CE database)
-r: full path to output report file
-s: full path to input settings
Only the -i and -o parameters are mandatory. Rest of the parameters are optional.

e.g. SQLite2CECmd --f -i=c:\test\test.sqlite -o=c:\test\test.sdf"
          );
      }
      else
      {
        Converter converter = new Converter();
        // These values are passed by position and several are bool, so swapping two of them would
        // still compile. The order must match Init's parameter list.
        converter.Init(
          _wantVerboseReport,
          _forceOverwrite,
          _liteDBPath,
          _ceDBPath,
          _reportPath,
          _settingsPath,
          _skipViews, 
          _skipTriggers, 
          _skipData
          );
        converter.Convert();
      }
    }

    /// <summary>
    /// A flag is on whenever its key is present, whatever its value. Even "--f=false" sets
    /// _forceOverwrite, since only null is checked. Keys may start with -, -- or /.
    /// </summary>
    static bool ParseArgs(string[] args)
    {
      Arguments cliArgs = new Arguments(args);

      // Required: The SQLite DB file to convert
      if (cliArgs["i"] != null)
        _liteDBPath = cliArgs["i"]; // input db path
      else
        return false; // there must be an input file name

      // Required: The SQLCE DB file to create
      if (cliArgs["o"] != null)
        _ceDBPath = cliArgs["o"]; // output db path
      else
        return false; // there must be an output file name

      // Optional: produce extra-info verbose report
      if (cliArgs["v"] != null)
        _wantVerboseReport = true;

      // Optional: overwrite target database if it already exists
      if (cliArgs["f"] != null)
        _forceOverwrite = true;

      // Optional: skip any SQLite view that have been defined in the input SQLite database without converting them
      if (cliArgs["sv"] != null)
        _skipViews = true;

      // Optional: skip any SQLite trigger that have been defined in the input SQLite database without converting them
      if (cliArgs["st"] != null)
        _skipTriggers = true;

      // Optional: skip any SQLite data contained in the input SQLite database without converting them
      if (cliArgs["sd"] != null)
        _skipData = true;

      // Optional: the location and name of the conversion process report file to write
      if (cliArgs["r"] != null) // report file name
        _reportPath = cliArgs["r"];

      // Optional:  the location and the name of the conversion program settings to use in the conversion process.
      if (cliArgs["s"] != null)
        _settingsPath = cliArgs["s"];

      return true;
    }
  }
}
