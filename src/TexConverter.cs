/*
 * Walks a file or folder path and converts each .tex file to DDS or TGA, mirroring the input
 * folder names under an output folder. ToDDS and ToTGA recurse into subfolders, extending the
 * output folder by each folder's name, and pass single files to their Internal helpers. The
 * helpers read the texture with NexusTex, build the matching writer and save it. Only failures
 * while reading are caught and reported; errors while writing propagate to the caller.
 */
using System;

namespace NexTexC
{
    public static class TexConverter
    {
        public static void ToDDS(string path, string folder)
        {
            // The extension test ignores case; any other file is reported and skipped.
            if (System.IO.File.Exists(path))
            {
                if (System.IO.Path.GetExtension(path).Equals(".tex", StringComparison.OrdinalIgnoreCase))
                {
                    ToDDSInternal(path, folder);
                }
                else
                {
                    Console.WriteLine("not a texture, skipping {0}", path);
                }
            }
            else if (System.IO.Directory.Exists(path))
            {
                Console.WriteLine("---> reading directory {0}", path);
                // Trailing separators are trimmed so that GetFileName returns the folder's own
                // name: "C:\a\b\" gives "b" rather than an empty string.
                path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                string newFolder = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(path));

                // Here subfolders are handled before files, the reverse of ToTGA.
                string[] subDirs = System.IO.Directory.GetDirectories(path);
                foreach (string subDir in subDirs)
                    ToDDS(subDir, newFolder);

                string[] files = System.IO.Directory.GetFiles(path);
                foreach (string file in files)
                    ToDDS(file, newFolder);
            }
            else
            {
                Console.WriteLine("file not found, skipping {0}", path);
            }
        }

        static void ToDDSInternal(string path, string folder)
        {
            NexusTex nexTex = null;
            try
            {
                nexTex = NexusTex.FromFile(path);
            }
            catch (Exception)
            {
                Console.WriteLine("error reading texture, skipping {0}", path);
                return;
            }

            // The DDS keeps the padded size and every level exactly as read.
            DDSTexture ddsTex = new DDSTexture(nexTex.width, nexTex.height, nexTex.mipMapCount, nexTex.format);
            for (int i = 0; i < nexTex.images.Length; i++)
                ddsTex.SetData(i, nexTex.images[i]);

            // The output folder is created only after a texture was read, so a folder with no
            // readable textures produces no output folder.
            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            string ddsPath = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(path)) + ".dds";
            ddsTex.SaveToFile(ddsPath);

            Console.WriteLine("converted {0}", path);
        }

        public static void ToTGA(string path, string folder)
        {
            if (System.IO.File.Exists(path))
            {
                if (System.IO.Path.GetExtension(path).Equals(".tex", StringComparison.OrdinalIgnoreCase))
                {
                    ToTGAInternal(path, folder);
                }
                else
                {
                    Console.WriteLine("not a texture, skipping {0}", path);
                }
            }
            else if (System.IO.Directory.Exists(path))
            {
                Console.WriteLine("---> reading directory {0}", path);
                path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                string newFolder = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(path));

                string[] files = System.IO.Directory.GetFiles(path);
                foreach (string file in files)
                    ToTGA(file, newFolder);

                // A blank line ends the row of progress dots before the subfolders are processed.
                Console.WriteLine();
                string[] subDirs = System.IO.Directory.GetDirectories(path);
                foreach (string subDir in subDirs)
                    ToTGA(subDir, newFolder);
            }
            else
            {
                Console.WriteLine("file not found, skipping {0}", path);
            }
        }

        static void ToTGAInternal(string path, string folder)
        {
            NexusTex nexTex = null;
            try
            {
                nexTex = NexusTex.FromFile(path);
            }
            catch (Exception)
            {
                Console.WriteLine("error reading texture, skipping {0}", path);
                return;
            }

            // Only level 0 is converted, and the header records the embedded size stored in the
            // file.
            TGATexture tgaTex = new TGATexture((UInt16)nexTex.width, (UInt16)nexTex.height, (UInt16)nexTex.embeddedWidth, (UInt16)nexTex.embeddedHeight, nexTex.format);
            tgaTex.SetData(nexTex.images[0]);

            if (!System.IO.Directory.Exists(folder))
                System.IO.Directory.CreateDirectory(folder);

            string tgaPath = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(path)) + ".tga";
            tgaTex.SaveToFile(tgaPath);

            // One dot per converted file shows progress without printing a line for each.
            Console.Write(".");
        }
    }
}
