/*
 * Reads the process command line into the shared "section->key" settings. It expects three
 * directories (original, translated, merge) followed by optional switches. Defaults are set first,
 * so switches overwrite them. Any unrecognised or malformed argument makes InitIni return false,
 * and the caller then prints the usage header.
 */
using System;

namespace LocaleInpector {
    internal sealed class ConfigSync : Config2 {
        public override bool InitIni() {
            SetIniDefault("hidden", "warnings", "false");
            SetIniDefault("cmd-line", "out", "");
            SetIniDefault("cmd-line", "contributors", "");
            SetIniDefault("cmd-line", "escaped", "false");

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program itself, so fewer than four entries means one of the three
            // directories is absent.
            if(args.Length < 4) return false;

            SetIniDefault("dir3", "original", args[1]);
            SetIniDefault("dir3", "translated", args[2]);
            SetIniDefault("dir3", "merge", args[3]);
            for(int i=4; i<args.Length; i++) {
                string arg = args[i];
                if(arg[0] != '/') return false;
                arg = arg.Substring(1);

                // Splitting into at most two parts lets a value keep its own colons, e.g.
                // "/out:C:\log.txt" gives "out" and "C:\log.txt".
                string[] arr = arg.Split(new char[] {':'}, 2);
                if(arr.Length == 1) {
                    bool off;
                    // A switch without a colon must end in '+' or '-'; "/escaped+" stores "true"
                    // and "/escaped-" stores "false" once the sign is dropped.
                    if(arg.EndsWith("+")) off = true;
                    else if(arg.EndsWith("-")) off = false;
                    else return false;
                    arg = arg.Substring(0,arg.Length-1);

                    switch(arg) {
                    case "escaped": SetIniDefault("cmd-line", "escaped", off ? "true":"false"); break;
                    default: return false;
                    }
                    continue;
                }

                switch(arr[0]) {
                case "out":           SetIniDefault("cmd-line", "out", arr[1]); break;
                case "contributors":  SetIniDefault("cmd-line", "contributors", arr[1]); break;
                default: return false;
                }
            }
            return true;
        }
    }
}
