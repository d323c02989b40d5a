using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Does the updater's part: checks installer.dat, then maintenancetool.dat, in the installed folder
// TARGET against the known resource hashes given after it, and stops at the first refusal.
if (args.Length < 1) {
    Console.Error.WriteLine("usage: TARGET [SHA256 ...]");
    return 2;
}
string target = args[0];
var resources = new HashSet<string>(args.Skip(1).Select(h => h.ToUpperInvariant()));
foreach (string name in new[] { "installer.dat", "maintenancetool.dat" }) {
    try {
        byte[] data = File.ReadAllBytes(Path.Combine(target, name));
        LegacyMetadata.Validate(name, data, target, resources, path => File.Exists(Path.Combine(target, path)));
        Console.WriteLine(name + ": OK");
    } catch (IOException ex) {
        Console.WriteLine(name + ": " + ex.Message);
        return 1;
    }
}
return 0;
