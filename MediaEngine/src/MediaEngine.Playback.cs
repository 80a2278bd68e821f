/*
 * Tracks one opened media file on top of a native graph block. Open reads the file through Read
 * into a length, a format and a play range over the whole media. Render attaches the owner and
 * allocates the surfaces. Seek, Rewind and the seek helpers move the current time inside the
 * range. State, frame, end and error events are closures on the pending queue, so handlers run
 * only when FlushQueue drains it, and ClearQueue drops whatever has not been delivered. The audio
 * and view setters write through Module1 into fixed offsets of the core block, and
 * FreeNativeMemory releases the native blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The playback half of the engine: media read through the graph, the three surfaces, the play
/// range, and the events queued for the handlers until FlushQueue delivers them. The graph reports
/// no frame rate, so frames count at 25 a second.
/// </summary>
public partial class MediaEngine
{
    /// <summary>
    /// Converts between seconds and frame numbers in both directions. Open multiplies the length by
    /// it for frameCount, QueueFrame multiplies the time for the frame number, and SeekToFrame
    /// divides by it, so frame 50 is 2.0 seconds.
    /// </summary>
    private const double FramesPerSecond = 25.0;
    /// <summary>
    /// The PlayState values that state events carry.
    /// </summary>
    private const int StateActive = 1;
    private const int StateInactive = 0;
    /// <summary>
    /// Current playhead in seconds. Seek keeps it inside rangeStart..rangeEnd, Rewind sets it to
    /// rangeStart, and Read and Close set it to 0.
    /// </summary>
    private double time;
    /// <summary>
    /// Play range in seconds, which Read resets to 0..length. SetRange accepts only 0 &lt;= start
    /// &lt;= end &lt;= length, so a zero-length range is allowed.
    /// </summary>
    private double rangeStart;
    private double rangeEnd;
    /// <summary>
    /// Audio and video flags copied by Read from offset 16 of the graph; HasVideo and HasAudio test
    /// them.
    /// </summary>
    private MediaFormat format;
    /// <summary>
    /// Multicast handlers built up with the Add methods and invoked only from queued closures;
    /// because of the ?. calls, a closure whose handler is still null does nothing.
    /// </summary>
    private EndCallback endHandler;
    private FrameCallback frameHandler;
    private ErrorCallback errorHandler;
    private StateCallback stateHandler;
    /// <summary>
    /// Each of these holds one delegate, replaced by its setter rather than added to.
    /// frameReadyCallback runs synchronously in ShowFrame, and its presence is what IsRecording
    /// reports; progressCallback runs after each closure that FlushQueue delivers.
    /// </summary>
    private FrameReadyCallback frameReadyCallback;
    private ProgressCallback progressCallback;
    /// <summary>
    /// Deferred handler calls, delivered in the order they were queued. Each closure captures its
    /// arguments (code, frame, milliseconds, surface) when it is queued, not when it is delivered.
    /// </summary>
    private readonly Queue<Action> pending = new Queue<Action>();

    /// <summary>
    /// Bit flags, so media with both streams has the value 3 (Audio | Video).
    /// </summary>
    [Flags]
    public enum MediaFormat
    {
        None = 0,
        Audio = 1,
        Video = 2
    }
    /// <summary>
    /// The Cdecl attribute fixes the calling convention used if one of these delegates is marshaled
    /// to a native function pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void EndCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ErrorCallback(int code);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StateCallback(int state);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrameReadyCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressCallback();

    /// <summary>
    /// Allocates a zeroed graph block on first use and fills it through Read. Only on success does
    /// it record the file, mark the engine open, derive the frame count and clear the status; on
    /// failure source and isOpen keep their earlier values. Example: a 3-second clip gives
    /// frameCount (int)(3.0 * 25) = 75.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool Open(string file, [MarshalAs(UnmanagedType.U1)] bool flag)
    {
        if (this.graph == null)
        {
            // The 24 bytes hold what Read takes from the graph: the length double at 0, the native
            // width at 8, the height at 12 and the formats at 16.
            this.graph = (ph*) Module1.b(24u);
        }
        if (!this.Read(this.graph, file))
        {
            return false;
        }
        this.source = file;
        this.isOpen = true;
        // Truncates, so 2.99 s gives 74 frames; SeekToFrame accepts only frames below this count.
        this.frameCount = (int)(this.duration * FramesPerSecond);
        this.status = 0;
        this.SetLooping(flag);
        return true;
    }
    /// <summary>
    /// Opens as above and then records index as the requested position, which ApplyPending later
    /// makes the current one.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool Open(string file, [MarshalAs(UnmanagedType.U1)] bool flag, int index)
    {
        if (!this.Open(file, flag))
        {
            return false;
        }
        this.SetIndex(index);
        return true;
    }
    /// <summary>
    /// Reads the file through the graph into the length, the format and a range over the whole
    /// media, at time 0. On failure the status is 404 for a missing file and 400 for one that is
    /// no media, and an error event is queued.
    /// </summary>
    private unsafe bool Read(ph* graph, string file)
    {
        // A null graph is treated like a file the graph cannot read, so it also yields status 400
        // or 404 and an error event.
        if (graph == null || Module1.a(graph, file) < 0)
        {
            // File.Exists separates the two failures: an existing file that is not media gives
            // 400, and an absent one gives 404.
            int code = File.Exists(file) ? 400 : 404;
            this.status = code;
            // Captures the local code rather than the status field, so a later failure cannot
            // change the value this queued event delivers.
            this.pending.Enqueue(() => this.errorHandler?.Invoke(code));
            return false;
        }
        // The length is the double at offset 0 of the graph; it becomes the range end and the
        // basis of the frame count.
        this.duration = *(double*)graph;
        this.format = (MediaFormat)(*(int*)((byte*)graph + 16));
        // Every successful read resets the range to the whole media and the playhead to 0, which
        // discards any earlier SetRange.
        this.rangeStart = 0.0;
        this.rangeEnd = this.duration;
        this.time = 0.0;
        return true;
    }
    /// <summary>
    /// Hands the graph to Module1.a, which copies the native width and height into the core at
    /// offsets 108 and 92 and stores a depth of 32 at offset 96.
    /// </summary>
    public unsafe void BuildGraph()
    {
        Module1.a(this.core, this.graph);
    }
    /// <summary>
    /// Only an open engine starts. The Active event is queued on each call, even when already
    /// playing, and reaches handlers at the next FlushQueue.
    /// </summary>
    public void Run()
    {
        if (this.isOpen)
        {
            this.isPlaying = true;
            this.isIdle = false;
            this.pending.Enqueue(() => this.stateHandler?.Invoke(StateActive));
        }
    }
    /// <summary>
    /// Returns false and queues nothing when not playing, so repeated halts produce a single
    /// Inactive event; SetPaused and Reset ignore the result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool Halt()
    {
        if (!this.isPlaying)
        {
            return false;
        }
        this.isPlaying = false;
        this.isIdle = true;
        this.pending.Enqueue(() => this.stateHandler?.Invoke(StateInactive));
        return true;
    }
    public void SetPaused([MarshalAs(UnmanagedType.U1)] bool paused)
    {
        if (paused)
        {
            this.Halt();
        }
        else
        {
            this.Run();
        }
    }
    /// <summary>
    /// Moves to the range start without clamping and shows that frame; with a zero-length range
    /// this also queues an end event.
    /// </summary>
    public void Rewind()
    {
        this.time = this.rangeStart;
        this.ShowFrame();
    }
    /// <summary>
    /// Frees and nulls the graph, so the next Open allocates a new zeroed block. No state event is
    /// queued even if it was playing, and the range, length and format keep their last values.
    /// </summary>
    public unsafe void Close()
    {
        this.isOpen = false;
        this.source = null;
        this.isPlaying = false;
        this.isIdle = true;
        Module1.c(this.graph);
        this.graph = null;
        this.time = 0.0;
    }
    /// <summary>
    /// Returns NoMedia before touching anything when nothing is open. Otherwise it stores the owner
    /// pointer, allocates the three 8-byte surfaces only once, records the size and, when present
    /// is set, shows the current frame immediately.
    /// </summary>
    public unsafe LoadResult Render(void* owner, [MarshalAs(UnmanagedType.U1)] bool present, int width, int height)
    {
        if (!this.isOpen)
        {
            return LoadResult.NoMedia;
        }
        this.attachedTarget = (nw*) owner;
        if (this.primarySurface == null)
        {
            this.primarySurface = (fm*) Module1.b(8u);
            this.secondarySurface = (fm*) Module1.b(8u);
            this.tertiarySurface = (fm*) Module1.b(8u);
        }
        this.width = width;
        this.height = height;
        // A zero width or height is still stored but marks the output as minimized; SetOutputSize,
        // by contrast, refuses non-positive sizes.
        this.isMinimized = width == 0 || height == 0;
        if (present)
        {
            this.ShowFrame();
        }
        return LoadResult.Ok;
    }
    /// <summary>
    /// Frees the surfaces first, so IsLoaded turns false, then halts, which queues Inactive only if
    /// it was playing.
    /// </summary>
    public void Reset()
    {
        this.FreeSurfaces();
        this.Halt();
    }
    private unsafe void FreeSurfaces()
    {
        Module1.c(this.primarySurface);
        Module1.c(this.secondarySurface);
        Module1.c(this.tertiarySurface);
        // Nulled after freeing so that IsLoaded reports false and the next Render allocates new
        // surfaces.
        this.primarySurface = null;
        this.secondarySurface = null;
        this.tertiarySurface = null;
    }
    /// <summary>
    /// Shows the current frame: the frame-ready callback runs at once, and a frame event, with an
    /// end event when the range end is reached, waits in the queue.
    /// </summary>
    private void ShowFrame()
    {
        this.frameReadyCallback?.Invoke();
        this.QueueFrame();
        if (this.time >= this.rangeEnd)
        {
            this.pending.Enqueue(() => this.endHandler?.Invoke());
        }
    }
    /// <summary>
    /// Computes the frame number and the millisecond time now and queues them with the primary
    /// surface handle. Example: time 1.5 gives frame (int)37.5 = 37 and 1500 ms.
    /// </summary>
    private void QueueFrame()
    {
        int frame = (int)(this.time * FramesPerSecond);
        int milliseconds = (int)(this.time * 1000.0);
        IntPtr surface = this.GetPrimaryHandle();
        this.pending.Enqueue(() => this.frameHandler?.Invoke(frame, milliseconds, surface));
    }
    /// <summary>
    /// Delivers queued calls oldest first and invokes progressCallback after each one; isLocked,
    /// which IsBusy reports, stays true for the whole drain. Because the loop rechecks Count, work
    /// queued by a handler is delivered in the same drain. If a handler throws, FlushQueue exits
    /// with isLocked still true and the remaining calls still queued.
    /// </summary>
    public void FlushQueue()
    {
        this.isLocked = true;
        while (this.pending.Count > 0)
        {
            this.pending.Dequeue()();
            this.progressCallback?.Invoke();
        }
        this.isLocked = false;
    }
    /// <summary>
    /// Drops undelivered events without calling them or progressCallback.
    /// </summary>
    public void ClearQueue()
    {
        this.pending.Clear();
    }
    /// <summary>
    /// Clamps to the play range silently, then shows the frame. Example: with range 0..3, target 4
    /// gives time 3 and also queues an end event, and target -1 gives 0.
    /// </summary>
    public void Seek(double target)
    {
        this.time = Math.Min(Math.Max(target, this.rangeStart), this.rangeEnd);
        this.ShowFrame();
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SeekToTime(double target)
    {
        // Checks against the whole length, not the range, before Seek clamps to the range; a
        // target equal to the length is accepted.
        if (!this.IsSeekable() || target < 0.0 || target > this.duration)
        {
            return false;
        }
        this.Seek(target);
        return true;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SeekToFrame(int frame)
    {
        // frame < frameCount rejects the frame equal to the count. Frame 50 becomes 50 / 25 = 2.0
        // s before SeekToTime applies its own checks.
        return frame >= 0 && frame < this.frameCount && this.SeekToTime(frame / FramesPerSecond);
    }
    public double GetLength()
    {
        return this.duration;
    }
    public double GetCurrentTime()
    {
        return this.time;
    }
    public double GetRangeStart()
    {
        return this.rangeStart;
    }
    public double GetRangeEnd()
    {
        return this.rangeEnd;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SetRange(double start, double end)
    {
        // Validated against the length only; the current time is not moved into the new range.
        if (start < 0.0 || start > end || end > this.duration)
        {
            return false;
        }
        this.rangeStart = start;
        this.rangeEnd = end;
        return true;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsOpen()
    {
        return this.isOpen;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsLoaded()
    {
        // Loaded means Render has allocated the surfaces, whether or not media is open.
        return this.primarySurface != null;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsStopped()
    {
        return !this.isPlaying;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRunning()
    {
        return this.isPlaying;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsSeekable()
    {
        // A length of 0 makes every seek fail.
        return this.isOpen && this.duration > 0.0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool CanSeek()
    {
        return this.IsSeekable() && this.IsLoaded();
    }
    private bool IsOpenAndLoaded()
    {
        return this.isOpen && this.IsLoaded();
    }
    private bool IsPlaying()
    {
        return this.isPlaying;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasVideo()
    {
        return this.IsFlagSet((int)MediaFormat.Video);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasAudio()
    {
        return this.IsFlagSet((int)MediaFormat.Audio);
    }
    public MediaFormat GetMediaFormat()
    {
        return this.format;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsFlagSet(int flag)
    {
        // Any overlap counts, so IsFlagSet(3) is true when either stream is present.
        return ((int)this.format & flag) != 0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasVideoStream()
    {
        return this.HasVideo() && this.IsLoaded();
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasAspectRatio()
    {
        return this.GetVideoWidth() > 0 && this.GetVideoHeight() > 0;
    }
    public double GetNativeWidth()
    {
        return this.GetVideoWidth();
    }
    public double GetNativeHeight()
    {
        return this.GetVideoHeight();
    }
    /// <summary>
    /// The native size is read from the graph, width at offset 8 and height at 12, and is 0 by 0
    /// with no graph.
    /// </summary>
    public unsafe int GetVideoWidth()
    {
        return this.graph != null ? *(int*)((byte*)this.graph + 8) : 0;
    }
    public unsafe int GetVideoHeight()
    {
        return this.graph != null ? *(int*)((byte*)this.graph + 12) : 0;
    }
    public Size GetVideoSize()
    {
        return new Size(this.GetVideoWidth(), this.GetVideoHeight());
    }
    public int GetScaledWidth()
    {
        return this.width;
    }
    public int GetScaledHeight()
    {
        return this.height;
    }
    /// <summary>
    /// Queues a frame event for the current time, without the frame-ready callback or the end
    /// check; returns false when the surfaces are absent.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool GetFrameInfo()
    {
        if (!this.IsLoaded())
        {
            return false;
        }
        this.QueueFrame();
        return true;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool SetOutputSize(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        this.width = width;
        this.height = height;
        return true;
    }
    /// <summary>
    /// Clears the output size and both the requested and the current position, so ApplyPending then
    /// reports no change.
    /// </summary>
    public void ResetConfiguration()
    {
        this.width = 0;
        this.height = 0;
        this.requestedPosition = 0;
        this.position = 0;
        this.mode = 0;
    }
    public void SetIndex(int index)
    {
        this.requestedPosition = index;
    }
    /// <summary>
    /// Promotes the value from SetIndex and reports whether it differs from the last applied one; a
    /// second call with no new request returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool ApplyPending()
    {
        bool changed = this.position != this.requestedPosition;
        this.position = this.requestedPosition;
        return changed;
    }
    public void SetChannel(int channel)
    {
        this.mode = channel;
    }
    /// <summary>
    /// Reads the float at offset 24 of the core, where SetCurrentView stores it through Module1.e.
    /// </summary>
    public unsafe float GetCurrentView()
    {
        return *(float*)((byte*)this.core + 24);
    }
    public unsafe void SetCurrentView(float value)
    {
        Module1.e((ib*) this.core, value);
    }
    /// <summary>
    /// These setters pass Module1 the mm sub-object at core offset 40. Each stores its float at its
    /// own offset there, from 80 for SetPosition up to 108 for SetWetLevel.
    /// </summary>
    public unsafe void SetPosition(float value)
    {
        Module1.j((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetStartOffset(float value)
    {
        Module1.k((mm*)((byte*)this.core + 40), value);
    }
    /// <summary>
    /// Booleans are passed as the ints 1 or 0: SetSync at mm offset 44, SetRepeat at 64 and
    /// SetActive at 76.
    /// </summary>
    public unsafe void SetSync([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.g((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    public unsafe void SetBass(float value)
    {
        Module1.l((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetDepth(float value)
    {
        Module1.m((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetCutoff(float value)
    {
        Module1.n((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetRate(float value)
    {
        Module1.o((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetDryLevel(float value)
    {
        Module1.p((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetWetLevel(float value)
    {
        Module1.q((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetRepeat([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.h((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    public unsafe void SetActive([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.i((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    /// <summary>
    /// Reads back what SetLooping stored at offset 8 of the sub-object at core offset 40.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsLooping()
    {
        return *(int*)((byte*)this.core + 48) != 0;
    }
    /// <summary>
    /// The last Read failure code, 400 or 404, until a successful Open sets it to 0.
    /// </summary>
    public int GetLastError()
    {
        return this.status;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsBusy()
    {
        return this.isLocked;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsRecording()
    {
        return this.frameReadyCallback != null;
    }
    public void SetFrameReadyCallback(FrameReadyCallback callback)
    {
        this.frameReadyCallback = callback;
    }
    public void SetProgressCallback(ProgressCallback callback)
    {
        this.progressCallback = callback;
    }
    /// <summary>
    /// Handlers are combined with +=, so adding the same handler twice calls it twice per event.
    /// </summary>
    public void AddEndHandler(EndCallback handler)
    {
        this.endHandler += handler;
    }
    public void AddFrameHandler(FrameCallback handler)
    {
        this.frameHandler += handler;
    }
    public void AddErrorHandler(ErrorCallback handler)
    {
        this.errorHandler += handler;
    }
    public void AddStateHandler(StateCallback handler)
    {
        this.stateHandler += handler;
    }
    public unsafe ph* GetGraph()
    {
        return this.graph;
    }
    /// <summary>
    /// Reads the file through the given graph without opening it, and queues a frame event for the
    /// first frame when the media has video.
    /// </summary>
    public unsafe ProbeResult Probe(ph* graph, string file)
    {
        // Read replaces this engine's length, format, range and time with the probed file's
        // values, while isOpen and source stay unchanged.
        if (!this.Read(graph, file))
        {
            return ProbeResult.Failed;
        }
        // An audio-only file returns Ok here with no frame queued.
        if (this.HasVideo())
        {
            this.QueueFrame();
        }
        return ProbeResult.Ok;
    }
    /// <summary>
    /// Frees the core, the buffers, the graph and the surfaces; the pointers are nulled, so a
    /// second call frees nothing.
    /// </summary>
    private unsafe void FreeNativeMemory()
    {
        Module1.c(this.core);
        Module1.c(this.bufferOne);
        Module1.c(this.bufferTwo);
        Module1.c(this.graph);
        this.core = null;
        this.bufferOne = null;
        this.bufferTwo = null;
        this.graph = null;
        this.FreeSurfaces();
    }
}
