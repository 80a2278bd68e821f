/*
 * Drives VideoPlayer over the sample files and checks opening, rendering, play state, seeking and
 * ranges, fit size, settings, callbacks, handlers, probing and configuration. Helpers build a
 * player initialized with a null window, optionally with clip.avi open and the given flag passed
 * through OpenFile. Where a test needs the engine's own view, it reads the player's private
 * MediaEngine.
 */
using System;
using System.Drawing;
using System.Reflection;
using Xunit;

public class VideoPlayerTests
{
    static readonly string Clip = Samples.Path("clip.avi");
    static readonly string Broken = Samples.Path("broken.avi");

    static VideoPlayer Initialized()
    {
        VideoPlayer player = new VideoPlayer();
        player.Initialize(IntPtr.Zero);
        return player;
    }

    static VideoPlayer Opened(bool flag)
    {
        VideoPlayer player = Initialized();
        Assert.True(player.OpenFile(Clip, 0, 0, 0, flag, false));
        return player;
    }

    /// <summary>
    /// Reads the private field chronoReader by reflection, so renaming that field breaks the tests
    /// that use this helper.
    /// </summary>
    static MediaEngine Engine(VideoPlayer player)
    {
        return (MediaEngine)typeof(VideoPlayer).GetField("chronoReader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player);
    }

    [Fact]
    public void OpenFile_OpensMediaAndRefusesAMissingFile()
    {
        VideoPlayer player = Initialized();
        Assert.True(player.OpenFile(Clip, 0, 0, 0, true, false));
        Assert.False(player.OpenFile(Samples.Path("missing.avi"), 0, 0, 0, true, false));
    }

    [Fact]
    public void Render_NeedsMediaAndThenGivesTheNativeSize()
    {
        VideoPlayer player = Initialized();
        // Before a file is open Render reports NoMedia; once clip.avi is open, GetPosition fills
        // in its native 64 by 36 size.
        Assert.Equal(LoadResult.NoMedia, player.Render(false));
        Assert.True(player.OpenFile(Clip, 0, 0, 0, true, false));
        Assert.Equal(LoadResult.Ok, player.Render(false));
        int width = 0;
        int height = 0;
        Assert.True(player.GetPosition(ref width, ref height));
        Assert.Equal(64, width);
        Assert.Equal(36, height);
    }

    [Fact]
    public void PlayState_IsActiveAfterOpenAndInactiveAfterStop()
    {
        VideoPlayer player = Opened(true);
        int state = -1;
        player.AddStateHandler(value => state = value);
        player.IsDoneSeeking();
        // The play state is expected to be Active right after opening with flag true, while the
        // state handler hears it only when FlushQueues runs.
        Assert.Equal(PlayState.Active, player.GetPlayState());
        player.FlushQueues();
        Assert.Equal((int)PlayState.Active, state);
        // Stop is expected to deliver Inactive to the handler itself, with no FlushQueues in
        // between.
        player.Stop();
        Assert.Equal(PlayState.Inactive, player.GetPlayState());
        Assert.Equal((int)PlayState.Inactive, state);

        int height = 0;
        int width = 0;
        player.Render(false);
        player.SeekToTime(1.5, ref height, ref width);
        // Pausing after a seek must keep the playhead at 1.5 s.
        player.Pause();
        Assert.Equal(1.5, player.GetCurrentTime());
    }

    [Fact]
    public void Seeking_StaysWithinTheMedia()
    {
        VideoPlayer player = Opened(true);
        player.Render(false);
        double length = player.GetLength();
        int height = 0;
        int width = 0;
        Assert.True(player.SeekToTime(1.5, ref height, ref width));
        Assert.Equal(1.5, player.GetCurrentTime());
        // The length plus one second and a negative time are both refused.
        Assert.False(player.SeekToTime(length + 1.0, ref height, ref width));
        Assert.False(player.SeekToTime(-1.0, ref height, ref width));
        // Frame 50 is 50 / 25 = 2.0 s. The frame equal to length * 25 is one past the last frame
        // and is refused, leaving the time at 2.0.
        Assert.True(player.SeekToFrame(50, ref height, ref width));
        Assert.Equal(2.0, player.GetCurrentTime());
        Assert.False(player.SeekToFrame((int)(length * 25.0), ref height, ref width));
        Assert.Equal(2.0, player.GetCurrentTime());
        // Relative position 1 of 4 puts the playhead at a quarter of the length; ClampPosition
        // then pins values outside the media to its ends.
        player.SetRelativePosition(1.0, 4.0);
        Assert.Equal(length / 4.0, player.GetCurrentTime(), 6);
        player.ClampPosition(10.0);
        Assert.Equal(length, player.GetCurrentTime(), 6);
        player.ClampPosition(-10.0);
        Assert.Equal(0.0, player.GetCurrentTime());
    }

    [Fact]
    public void ApplyRange_CollapsesPastTheOtherBoundAndMovesThePlayhead()
    {
        VideoPlayer player = Opened(true);
        double length = player.GetLength();
        // The first apply is expected to move the playhead to length / 4 and the two later ones to
        // be refused, leaving PositionMin at 0.5 and PositionMax at 0.75.
        Assert.True(player.ApplyRange(true, 1.0, 4.0, true));
        Assert.Equal(length / 4.0, player.GetCurrentTime(), 6);
        Assert.False(player.ApplyRange(false, 2.0, 4.0, true));
        Assert.False(player.ApplyRange(true, 3.0, 4.0, false));
        Assert.Equal(0.5, player.PositionMin);
        Assert.Equal(0.75, player.PositionMax);

        Assert.True(player.CanSetTime(1.0));
        Assert.False(player.CanSetTime(-1.0));
        Assert.False(player.CanSetDuration(length + 1.0));
        // A player with nothing open accepts no time.
        Assert.False(Initialized().CanSetTime(1.0));
    }

    [Fact]
    public void ComputeFitSize_KeepsTheAspectRatio()
    {
        // Fitting 64 by 36 into 800 by 800 keeps the ratio: width 800, height 800 * 36 / 64 = 450.
        // With no media the box itself comes back.
        Assert.Equal(new SizeF(800f, 450f), Opened(true).ComputeFitSize(800, 800));
        Assert.Equal(new SizeF(800f, 800f), Initialized().ComputeFitSize(800, 800));
    }

    [Fact]
    public void Settings_MuteKeepsTheLevelAndFadeRestoresThePosition()
    {
        VideoPlayer player = Opened(true);
        MediaEngine engine = Engine(player);
        // Muting sets the engine level to -100 and holds it there while the level changes;
        // unmuting applies the latest level, 0.75.
        player.SetLevel(0.5);
        player.SetMuted(true);
        Assert.Equal(-100f, engine.Level);
        player.SetLevel(0.75);
        Assert.Equal(-100f, engine.Level);
        player.SetMuted(false);
        Assert.Equal(0.75f, engine.Level);

        player.SetEnabled(true);
        // With the player enabled, SetPosition(0.3) still reads back 1.0; FadeOut(0.5) lowers it
        // to 0.5 and FadeIn restores 1.0.
        player.SetPosition(0.3);
        Assert.Equal(1.0, player.Position);
        player.FadeOut(0.5);
        Assert.Equal(0.5, player.Position);
        player.FadeIn();
        Assert.Equal(1.0, player.Position);
    }

    [Fact]
    public void Callbacks_RegisterOnceAndPushTheSettingsBack()
    {
        VideoPlayer player = Opened(false);
        // The frame callback registers only once, and IsRecording follows it; Dispose is expected
        // to unregister it.
        Assert.True(player.EnableFrameCallback());
        Assert.False(player.EnableFrameCallback());
        Assert.True(player.IsRecording());
        Assert.True(player.DisableFrameCallback());
        Assert.False(player.IsRecording());

        // Opened with flag false, looping stays off until the event callback is enabled and the
        // queues are flushed.
        Assert.False(player.IsLooping());
        Assert.True(player.EnableEventCallback());
        player.FlushQueues();
        Assert.True(player.IsLooping());

        Assert.True(player.EnableFrameCallback());
        player.Dispose();
        Assert.False(player.IsRecording());
    }

    [Fact]
    public void Handlers_HearTheEndAndErrors()
    {
        VideoPlayer player = Opened(true);
        bool ended = false;
        int error = 0;
        player.AddEndHandler(() => ended = true);
        player.AddErrorHandler(code => error = code);
        player.Render(false);
        player.FlushQueues();
        // Render alone at time 0 must not end; seeking to the full length reaches the range end
        // and queues the end event.
        Assert.False(ended);
        int height = 0;
        int width = 0;
        player.SeekToTime(player.GetLength(), ref height, ref width);
        player.FlushQueues();
        Assert.True(ended);

        // broken.avi exists, so the failed open reports 400 both through the error handler and as
        // StatusCode.Code400.
        Assert.False(player.OpenFile(Broken, 0, 0, 0, true, false));
        player.FlushQueues();
        Assert.Equal(400, error);
        Assert.Equal(StatusCode.Code400, player.GetLastError());
    }

    [Fact]
    public void Probe_TellsVideoFromAudioAndFailures()
    {
        VideoPlayer player = Opened(true);
        int frames = 0;
        player.AddSecondaryFrameHandler((frame, milliseconds, surface) => frames++);
        // Probing clip.avi queues exactly one frame event, which CompleteRead delivers; the
        // remaining and secondary lengths are expected to equal the length.
        Assert.Equal(ProbeResult.Ok, player.Probe(Clip));
        Assert.Equal(player.GetLength(), player.GetRemaining());
        Assert.Equal(player.GetLength(), player.GetSecondaryLength());
        player.CompleteRead();
        Assert.Equal(1, frames);
        // tone.wav has audio only and yields NoVideo; broken.avi is not media and yields Failed.
        Assert.Equal(ProbeResult.NoVideo, player.Probe(Samples.Path("tone.wav")));
        Assert.Equal(ProbeResult.Failed, player.Probe(Broken));
    }

    [Fact]
    public void Configure_SetsTheOutputAndApplyPositionTheIndex()
    {
        VideoPlayer player = new VideoPlayer();
        // Before Initialize the last error is expected to be StatusCode.Code65535, and
        // ApplyPosition has nothing to apply.
        Assert.Equal(StatusCode.Code65535, player.GetLastError());
        player.Initialize(IntPtr.Zero);
        Assert.False(player.ApplyPosition(1));
        Assert.True(player.OpenFile(Clip, 0, 0, 0, true, false));
        player.Render(false);
        MediaEngine engine = Engine(player);
        player.SetChannel(3);
        // SetChannel alone does not change the engine's mode; Configure with a valid size applies
        // it.
        Assert.False(engine.IsModeChanged(3));

        Assert.True(player.Configure(320, 180, 2));
        Assert.True(engine.IsModeChanged(3));
        int height = 0;
        int width = 0;
        // The seek reports the configured 320 by 180 output size back, and a zero width is
        // refused.
        player.SeekToTime(0.0, ref height, ref width);
        Assert.Equal(320, width);
        Assert.Equal(180, height);
        Assert.False(player.Configure(0, 180, 2));

        // ApplyPosition(2) applies once, and repeating the same index reports no change.
        Assert.True(player.ApplyPosition(2));
        Assert.False(player.ApplyPosition(2));
    }
}
