/*
 * Checks MediaEngine on its own: level read-back, buffer lifetime, reading the sample files, queue
 * delivery and the pending position.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class MediaEngineTests
{
    [Fact]
    public void Level_ReadsBackWhatWasSet()
    {
        using (MediaEngine engine = new MediaEngine())
        {
            engine.Level = 0.75f;
            Assert.Equal(0.75f, engine.Level);
        }
    }

    [Fact]
    public void Buffers_ArePresentUntilDispose()
    {
        // Disposed outside a using block so the buffers can be checked after Dispose.
        MediaEngine engine = new MediaEngine();
        Assert.True(engine.HasBufferOne());
        Assert.True(engine.HasBufferTwo());
        engine.Dispose();
        Assert.False(engine.HasBufferOne());
        Assert.False(engine.HasBufferTwo());
    }

    [Fact]
    public void Open_ReadsTheMediaOrReportsWhyNot()
    {
        using (MediaEngine engine = new MediaEngine())
        {
            // clip.avi is about 3 s long, 64 by 36, with both streams, and its full length becomes
            // the initial range end.
            Assert.True(engine.Open(Samples.Path("clip.avi"), false));
            Assert.Equal(3.0, engine.GetLength(), 2);
            Assert.Equal(64.0, engine.GetNativeWidth());
            Assert.Equal(36.0, engine.GetNativeHeight());
            Assert.True(engine.HasVideo());
            Assert.True(engine.HasAudio());
            Assert.Equal(engine.GetLength(), engine.GetRangeEnd());

            // broken.avi exists but is not media, giving 400; missing.avi does not exist, giving
            // 404.
            Assert.False(engine.Open(Samples.Path("broken.avi"), false));
            Assert.Equal(400, engine.GetLastError());
            Assert.False(engine.Open(Samples.Path("missing.avi"), false));
            Assert.Equal(404, engine.GetLastError());
        }
    }

    [Fact]
    public void Queue_ReachesHandlersOnFlushAndNotAfterClear()
    {
        using (MediaEngine engine = new MediaEngine())
        {
            List<int> states = new List<int>();
            engine.AddStateHandler(state => states.Add(state));
            Assert.True(engine.Open(Samples.Path("clip.avi"), false));
            engine.Run();
            // Run only queues the Active event (1), so the handler hears nothing until FlushQueue.
            Assert.Empty(states);
            engine.FlushQueue();
            Assert.Equal(new[] { 1 }, states);

            engine.Halt();
            // Halt queues Inactive, but ClearQueue drops it, so the flush delivers nothing more.
            engine.ClearQueue();
            engine.FlushQueue();
            Assert.Equal(new[] { 1 }, states);
        }
    }

    [Fact]
    public void Position_KeepsItsValueUntilApplyPending()
    {
        using (MediaEngine engine = new MediaEngine())
        {
            // Setting Position only requests it, so the read still returns 0 until ApplyPending
            // applies 3, and a second ApplyPending finds nothing new.
            engine.Position = 3;
            Assert.Equal(0, engine.Position);
            Assert.True(engine.ApplyPending());
            Assert.Equal(3, engine.Position);
            Assert.False(engine.ApplyPending());
        }
    }
}
