// A native caller's part, in short: opens the media file named on the command line in a
// VideoPlayer, renders it, prints what the player reports, and trims the heap at the end.
using System;
using System.Drawing;
using ThumbnailGenerator;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: example.exe <media file>");
            return 2;
        }
        VideoPlayer player = new VideoPlayer();
        player.Initialize(IntPtr.Zero);
        if (!player.OpenFile(args[0], 0, 0, 0, true, false))
        {
            Console.Error.WriteLine("cannot open {0}: {1}", args[0], player.GetLastError());
            return 1;
        }
        player.Render(false);
        int width = 0;
        int height = 0;
        player.GetPosition(ref width, ref height);
        SizeF fit = player.ComputeFitSize(800, 800);
        Console.WriteLine("length: {0:0.###} s", player.GetLength());
        Console.WriteLine("native size: {0}x{1}", width, height);
        Console.WriteLine("fit in 800x800: {0}x{1}", fit.Width, fit.Height);
        Console.WriteLine("probe: {0}", player.Probe(args[0]));
        Console.WriteLine("trim: {0}", ThumbnailUtility.Instance.Trim());
        return 0;
    }
}
