// Stand-in for the installed app: when started, it writes its working directory into
// started.txt in the folder that IXLAVEL_PROFILE names.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("IXLAVEL_PROFILE"), "started.txt"), Environment.CurrentDirectory);
    }
}
