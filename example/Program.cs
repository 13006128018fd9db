using System;
using System.IO;

namespace FfwHost
{
    /// <summary>`mono FfwHost.exe SCENE.cfg`, from the repository root: plays the scene and prints the game's log.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono example/bin/Debug/net48/FfwHost.exe SCENE.cfg");
                return 2;
            }
            Scene.Play(File.ReadAllText(args[0]));
            return 0;
        }
    }
}
