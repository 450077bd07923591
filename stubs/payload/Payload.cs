// Stand-in for the product's own installer (an NSIS-style program), which real builds
// embed as payload.exe and run as "/S /D=folder". It writes the product into the folder:
// a copy of itself as Multistream.exe and as the OBS plugin, bin\64bit\multistream.dll.
// Exit code 2 when a file can't be written, as the real one gives when files are in use.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

static class Payload
{
    static int Main(string[] args)
    {
        // /D= comes last and takes the rest of the line.
        string dir = string.Join(" ", args.SkipWhile(a => !a.StartsWith("/D="))).Substring(3);
        string self = Assembly.GetExecutingAssembly().Location;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "bin", "64bit"));
            File.Copy(self, Path.Combine(dir, "Multistream.exe"), true);
            File.Copy(self, Path.Combine(dir, "bin", "64bit", "multistream.dll"), true);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
    }
}
