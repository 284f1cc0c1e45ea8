/*
 * Console entry point that converts each argument path, file or folder, to TGA under a "textures"
 * folder beside the executable, then reports the elapsed time.
 */
using System;
using System.IO;

namespace NexTexC
{
    class Program
    {
        static void Main(string[] args)
        {
            DateTime dtStart = DateTime.Now;

            // Without arguments it prints usage and waits for a key before exiting.
            if (args.Length == 0)
            {
                PrintUsage();
                Console.ReadKey();
                return;
            }

            // Output goes under the executable's directory, not the current directory.
            string applicationFolder = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);
            foreach (string path in args)
                TexConverter.ToTGA(path, Path.Combine(applicationFolder, "textures"));

            DateTime dtEnd = DateTime.Now;
            TimeSpan dtTook = dtEnd - dtStart;

            Console.WriteLine();
            Console.WriteLine("... all done! ({0} seconds)", dtTook.TotalSeconds);
            // Waits for a key so the summary stays on screen.
            Console.ReadKey();
        }

        private static void PrintUsage()
        {
            Console.WriteLine("NexTexC by Jane 'Sample' Doe");
            Console.WriteLine("Drag and drop .tex files or whole folders on nextexc.exe to convert them to .tga");
            Console.WriteLine();
            Console.WriteLine("Alternate usage: nextexc <path>");
            Console.WriteLine();
            Console.WriteLine("Example: nextexc C:\\Games\\Nexus\\textures");
            Console.WriteLine("<path> can be a file or a folder");
        }
    }
}
