/*
 * The module's example start. "Example <profile folder> <key>" activates a key against the
 * embedded public key and prints its record; "Example <profile folder>" prints the stored one.
 */
using System;

namespace SeldeTix {
  internal static class Program {
    static int Main(string[] args) {
      if (args.Length < 1 || args.Length > 2) { Console.Error.WriteLine("Usage: Example <profile folder> [key]"); return 2; }
      try {
        var record = args.Length == 2 ? LocalLicense.Activate(args[0], args[1]) : LocalLicense.Load(args[0]);
        if (record == null) { Console.WriteLine("No license is activated."); return 0; }
        Console.WriteLine("Email:    " + record.Email);
        Console.WriteLine("License:  " + record.Id);
        Console.WriteLine("Edition:  " + record.Edition);
        Console.WriteLine("Kind:     " + record.Kind);
        Console.WriteLine("Issued:   " + record.IssuedAt);
        Console.WriteLine("Expires:  " + (string.IsNullOrEmpty(record.ExpiresAt) ? "does not expire" : record.ExpiresAt));
        return 0;
      } catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
    }
  }
}
