/*
 * Converts each PNG in an Assets folder that sits beside the working directory into a WebP file
 * next to it. Each file has its own try block, so one failure is logged and the loop moves on.
 */
using System;
using System.IO;
using SkiaSharp;

class Program
{
    internal static void RunAssetConverter(string[] args)
    {
        // Resolved from the working directory rather than the executable's location, so the folder
        // found depends on where the program is launched.
        string assetsDir = Path.Combine(Directory.GetCurrentDirectory(), "..", "Assets");
        
        if (!Directory.Exists(assetsDir))
        {
            Console.WriteLine("Assets dir not found: " + assetsDir);
            return;
        }

        Console.WriteLine("Scanning " + assetsDir + "...");
        // Only the top level is searched, so PNGs in subfolders are not converted.
        var files = Directory.GetFiles(assetsDir, "*.png");
        
        foreach (var file in files)
        {
            try 
            {
                string outputFile = Path.ChangeExtension(file, ".webp");
                // Existing WebP output is never overwritten, so a rerun converts only PNGs that
                // are new.
                if (File.Exists(outputFile))
                {
                    Console.WriteLine($"Skipping {Path.GetFileName(file)}, webp already exists.");
                    continue;
                }

                Console.WriteLine($"Converting {Path.GetFileName(file)}...");
                using var bitmap = SKBitmap.Decode(file);
                
                // SkiaSharp WebP: Quality 90%
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Webp, 90); // Quality 90
                
                using var output = new FileStream(outputFile, FileMode.Create);
                data.SaveTo(output);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error converting {Path.GetFileName(file)}: {ex.Message}");
            }
        }
        Console.WriteLine("Done.");
    }
}
