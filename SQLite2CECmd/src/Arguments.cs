using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace SQLite2CECmd
{
  /// <summary>
  /// Parses the command line arguments
  /// </summary>
  public class Arguments
  {
    private StringDictionary _argValues;

    /// <summary>
    /// Splits each token that starts with "-", "--" or "/" on that start and on "=" or ":". There
    /// are at most three parts, so "-i=c:\x" gives "", "i" and "c:\x".
    /// </summary>
    public Arguments(string[] args)
    {
      _argValues = new StringDictionary();

      Regex splitter = new Regex(@"^-{1,2}|^/|=|:",
          RegexOptions.IgnoreCase | RegexOptions.Compiled);

      // Strips one optional quote from each end, so "a b" in quotes becomes a b.
      Regex remover = new Regex(@"^['""]?(.*?)['""]?$",
          RegexOptions.IgnoreCase | RegexOptions.Compiled);

      string argName = null;
      string[] argValues = null;
      foreach (string arg in args)
      {
        // Look for new arguments (-param); a token without a leading "-", "--" or "/" is a value
        // as a whole, so "c:\x" after "-i" is not split at its colon.
        argValues = splitter.Split(arg, 3);
        if (argValues[0].Length > 0)
          argValues = new[] { arg };
        // One part is a value for the pending name. Two parts are a name whose value may follow.
        // Three parts are a name and its value.
        switch (argValues.Length)
        {
          // Found a value (for the last argument found (-param2 value1 value2 ...)
          case 1:
            if (argName != null)
            {
              // The first occurrence of a name wins, and later values are dropped.
              if (!_argValues.ContainsKey(argName))
              {
                argValues[0] = remover.Replace(argValues[0], "$1");
                _argValues.Add(argName, argValues[0]);
              }
              argName = null;
            }
            break;
          case 2:
            // Do not know if it has a value or not yet
            if (argName != null)
            {
              if (!_argValues.ContainsKey(argName))
                _argValues.Add(argName, "true");
            }
            argName = argValues[1];
            break;
          // Found arg and value
          case 3:
            // Do not know if it has a value or not yet
            if (argName != null)
            {
              if (!_argValues.ContainsKey(argName))
                _argValues.Add(argName, "true");
            }
            // Get the new argument key
            argName = argValues[1];
            // Found the argument value
            if (!_argValues.ContainsKey(argName))
            {
              argValues[2] = remover.Replace(argValues[2], "$1");
              _argValues.Add(argName, argValues[2]);
            }
            argName = null;
            break;
        }
      } // end foreach

      // This is the case where the last argument is a -param
      // but forgot to assign it a value
      if (argName != null)
      {
        if (!_argValues.ContainsKey(argName))
          _argValues.Add(argName, "true");
      }
    } // end constructor

    public string this[string argName]
    {
      // StringDictionary keys ignore case, and a missing key returns null.
      get { return (_argValues[argName]); }
    }
  } // end Arguments class
}
