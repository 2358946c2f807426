// Stand-in for the packaged application, SierraGameCompiler.exe, which can't be had here. The build
// packs it as the whole application package so the bootstrap's checks, extraction and start run for
// real: it writes back each argument it receives, which shows they arrived intact.
using System;

internal static class SierraGameCompiler {
    private static int Main(string[] args) {
        // With nothing to write back, usage goes to standard error with its own exit code, so the
        // bootstrap's relay of both can be seen.
        if (args.Length == 0) { Console.Error.WriteLine("usage: SierraGameCompiler.exe ARGUMENT..."); return 2; }
        foreach (string arg in args) Console.WriteLine(arg);
        return 0;
    }
}
