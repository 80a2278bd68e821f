using System;

/// <summary>
/// The media files in data/: clip.avi has video (64x36) and audio, tone.wav audio only, and
/// broken.avi is text.
/// </summary>
static class Samples
{
    public static string Path(string name)
    {
        return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
    }
}
