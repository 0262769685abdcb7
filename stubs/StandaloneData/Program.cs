// Stand-in for the two outside programs in the data archive: the game client and its
// dependency installer. It appends its own file name and its arguments to started.log in its
// own folder, and exits 0.
using System;
using System.IO;
using System.Reflection;

namespace StandaloneData
{
    class Program
    {
        static void Main(string[] args)
        {
            var exe = Assembly.GetExecutingAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.log"), Path.GetFileName(exe) + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
