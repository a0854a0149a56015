// Stand-in for the real installer bundle (a host program that is not rebuilt here). The setup
// launcher (004_part) embeds it as the resource SelneRa.Setup.Bundle, writes it to a temp folder
// and starts it; this stand-in only shows the arguments it received, one per line, and exits with 0.
using System;

internal static class SetupBundle
{
    static int Main(string[] args)
    {
        Console.WriteLine("Setup bundle stand-in received " + args.Length + " argument(s):");
        foreach (string arg in args)
            Console.WriteLine("[" + arg + "]");
        return 0;
    }
}
