/*
 * Example host doing Explorer's part: it loads a handler assembly, creates the class with the
 * handler's CLSID, hands it a stream over a .scr file, asks for the thumbnail and saves it as PNG.
 * Usage: mono Example.exe <ZXThumbnailer.dll|SolteTix.dll> <input.scr> <output.png>
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZXThumbnailer
{
    /// <summary>
    /// Command-line entry point of the example host.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each assembly declares its own copies of the interfaces, so the handler is called
        /// through reflection. Returns 0 when a thumbnail was saved, 1 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe <handler.dll> <input.scr> <output.png>");
                return 2;
            }
            Type type = Assembly.LoadFrom(args[0]).GetTypes()
                .First(t => t.IsClass && t.GUID == new Guid("836d9b4f-9333-4d5e-a1bf-149b3741c163"));
            object handler = Activator.CreateInstance(type);
            type.GetMethod("Initialize").Invoke(handler, new object[] { new FileBytesStream(File.ReadAllBytes(args[1])), 0 });
            object[] outputs = { 256, null, null };
            type.GetMethod("GetThumbnail").Invoke(handler, outputs);
            IntPtr hBitmap = (IntPtr)outputs[1];
            if (hBitmap == IntPtr.Zero)
            {
                Console.WriteLine("no thumbnail");
                return 1;
            }
            using (Image image = Image.FromHbitmap(hBitmap))
            {
                image.Save(args[2], ImageFormat.Png);
                Console.WriteLine("{0}x{1} thumbnail saved to {2}", image.Width, image.Height, args[2]);
            }
            return 0;
        }
    }
}
