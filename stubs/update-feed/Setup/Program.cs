// Stand-in for the Windows installer that the update feed names. It installs nothing: it records
// the arguments it was started with in Seldenix-Setup.args.txt beside itself, and exits.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seldenix-Setup.args.txt");
        File.WriteAllText(file, string.Join(" ", args) + Environment.NewLine);
    }
}
