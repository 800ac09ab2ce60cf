/*
 * Static helpers for a command-line tool: printing gated by a verbose flag, and a fatal-error
 * routine that writes a message and help text to standard error, then ends the process with exit
 * code 1.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.XPath;

namespace WsnUtils {
  abstract class WsnUtils {

    // -------------------------------------------------------------------
    // Verbose output.
    public static void VerbosePrint(string s, bool verbose) {
      if (verbose) {
        Console.Error.WriteLine(s);
      }
    }

    public static void VerbosePrintDictionary(string s, Dictionary<string, string> dict,
                                              bool verbose) {
      if (!verbose) {
        return;
      }

      Console.Error.WriteLine(s);
      // Each entry prints indented as key: value, in the dictionary's enumeration order.
      foreach (string k in dict.Keys) {
        Console.WriteLine("    {0}: {1}", k, dict[k]);
      }
    }

    // -------------------------------------------------------------------
    // Utility functions,

    public static void Die(string s, string helpString) {
      Console.Error.WriteLine(s);
      Console.Error.WriteLine(string.Empty);
      Console.Error.WriteLine(helpString);
      // Ends the process, so callers never continue after this call.
      Environment.Exit(1);
    }

  }  // class WsnUtils


}  // namespace WsnUtils
