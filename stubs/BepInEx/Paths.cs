// Stand-in for BepInEx 5 (not BepInEx itself): the game's folder is the current folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
