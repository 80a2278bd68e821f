/*
 * Wraps native objects held through unsafe pointers and exposes their settings to managed callers.
 * The constructor allocates three raw blocks with Module1.b, runs a Module1.a routine on each
 * inside try/finally, and stores the results in core, bufferOne and bufferTwo. Setters forward
 * values to Module1 routines, either on core itself or on its part at byte offset 40. Getters read
 * ints and a float at fixed offsets inside core. Dispose and Release both end in FreeNativeMemory,
 * and nested cdecl delegate types describe callbacks that native code can call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

public partial class MediaEngine : IDisposable
{
    public const string LibraryName = "D3DX9_42.dll";
    public const ushort DefaultBufferSize = 512;
    private const bool UseTrace = false;
    private const bool UseDebug = false;
    /// <summary>
    /// Native object built by the constructor; Level, GetWidth, GetHeight, GetDepth, AttachTo and
    /// every Set method work on it or on its part at byte offset 40.
    /// </summary>
    private unsafe iv* core;
    private unsafe n8* bufferOne;
    private unsafe dh* bufferTwo;
    private unsafe ph* graph;
    private unsafe qs* control;
    private unsafe n4* events;
    private unsafe ke* seeking;
    private unsafe fm* primarySurface;
    private unsafe fm* secondarySurface;
    private unsafe fm* tertiarySurface;
    private unsafe c5* renderer;
    private unsafe hl* allocator;
    private unsafe nw* attachedTarget;
    private int status;
    private int position;
    private int width;
    private int height;
    /// <summary>
    /// The Position setter writes here, not to position, so reading Position right after setting it
    /// returns position, not the value just set.
    /// </summary>
    private int requestedPosition;
    private int frameCount;
    private int mode;
    private double duration;
    private bool isOpen;
    private bool isPlaying;
    private bool isIdle;
    private bool isLocked;
    private bool isMinimized;
    private string source;
    public int Status
    {
        get
        {
            return this.status;
        }
    }
    public int Position
    {
        get
        {
            return this.position;
        }
        set
        {
            this.requestedPosition = value;
        }
    }
    public bool IsIdle
    {
        // U1 marshals the bool as a single byte for native callers; the same attribute appears on
        // the other bool members.
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return this.isIdle;
        }
    }
    public unsafe float Level
    {
        get
        {
            // Reads a float at byte offset 100 inside core. The setter does not write this offset;
            // it passes the value to the Module1.a routine for the part at offset 40, so the value
            // read back depends on that routine.
            return *(float*)((byte*)this.core + 100);
        }
        set
        {
            Module1.a((mm*)((byte*)this.core + 40), value);
        }
    }
    public string Source
    {
        get
        {
            return this.source;
        }
    }
    public unsafe MediaEngine()
    {
        this.core = null;
        this.bufferOne = null;
        this.bufferTwo = null;
        this.graph = null;
        this.control = null;
        this.events = null;
        this.seeking = null;
        this.primarySurface = null;
        this.secondarySurface = null;
        this.tertiarySurface = null;
        this.renderer = null;
        this.allocator = null;
        this.attachedTarget = null;
        this.status = 0;
        this.position = 0;
        this.requestedPosition = 0;
        this.frameCount = 0;
        this.mode = 0;
        this.duration = 0.0;
        this.isPlaying = false;
        // isOpen is not assigned here, so it keeps its default of false while isIdle starts true.
        this.isIdle = true;
        this.isLocked = false;
        this.isMinimized = false;
        this.source = null;
        // Allocates 312 raw bytes for core; a null result skips construction and leaves core null.
        iv* coreMemory = (iv*) Module1.b(312u);
        // Tracks whether the try block finished. If the construction call throws, it stays false
        // and the finally frees the raw block before the exception propagates, so the allocation
        // does not leak.
        bool constructed = false;
        dh* bufferTwoResult;
        n8* bufferOneResult;
        iv* coreResult;
        try
        {
            if (coreMemory != null)
            {
                coreResult = Module1.a(coreMemory, 1);
                constructed = true;
            }
            else
            {
                coreResult = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                Module1.c(coreMemory);
            }
        }
        // Assigned only after the try/finally, so a throw leaves core at the null set above.
        this.core = coreResult;
        // The same allocate, construct and free-on-throw steps repeat for bufferOne and bufferTwo,
        // each 8 bytes.
        n8* bufferOneMemory = (n8*) Module1.b(8u);
        constructed = false;
        try
        {
            if (bufferOneMemory != null)
            {
                bufferOneResult = Module1.a(bufferOneMemory);
                constructed = true;
            }
            else
            {
                bufferOneResult = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                Module1.c(bufferOneMemory);
            }
        }
        this.bufferOne = bufferOneResult;
        dh* bufferTwoMemory = (dh*) Module1.b(8u);
        constructed = false;
        try
        {
            if (bufferTwoMemory != null)
            {
                bufferTwoResult = Module1.a(bufferTwoMemory);
                constructed = true;
            }
            else
            {
                bufferTwoResult = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                Module1.c(bufferTwoMemory);
            }
        }
        this.bufferTwo = bufferTwoResult;
    }
    /// <summary>
    /// Runs the same cleanup as Dispose but does not call GC.SuppressFinalize.
    /// </summary>
    private void Release()
    {
        this.FreeNativeMemory();
    }
    /// <summary>
    /// Always stores target. With a non-null other, it also passes both engines' core objects to a
    /// Module1 routine; with null, only the target is stored.
    /// </summary>
    public unsafe void AttachTo(void* target, MediaEngine other)
    {
        this.attachedTarget = (nw*) target;
        if (other != null)
        {
            Module1.a(this.core, other.core);
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsReady()
    {
        return this.IsOpenAndLoaded();
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsActive()
    {
        return this.IsPlaying();
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasBufferOne()
    {
        // True when Module1.d returns zero or more for bufferOne; a negative result gives false.
        // HasBufferTwo does the same for bufferTwo.
        return Module1.d(this.bufferOne) >= 0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool HasBufferTwo()
    {
        return Module1.d(this.bufferTwo) >= 0;
    }
    public unsafe IntPtr GetPrimaryHandle()
    {
        // Returns the raw pointer as an IntPtr, which is zero while the field still holds the null
        // set by the constructor.
        return (IntPtr)(void*) this.primarySurface;
    }
    public unsafe IntPtr GetSecondaryHandle()
    {
        return (IntPtr)(void*) this.secondarySurface;
    }
    public unsafe IntPtr GetTertiaryHandle()
    {
        return (IntPtr)(void*) this.tertiarySurface;
    }
    public unsafe void SetEnabled([MarshalAs(UnmanagedType.U1)] bool value)
    {
        // Bools go to the native routines as 1 or 0 throughout this class.
        Module1.a((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    public unsafe void SetCount(int value)
    {
        Module1.b((mm*)((byte*)this.core + 40), value);
    }
    public unsafe int GetWidth()
    {
        // Width, height and depth come from offsets 108, 92 and 96 inside core, not from this
        // class's width and height fields.
        return *(int*)((byte*)this.core + 108);
    }
    public unsafe int GetHeight()
    {
        return *(int*)((byte*)this.core + 92);
    }
    public unsafe int GetDepth()
    {
        return *(int*)((byte*)this.core + 96);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsModeChanged(int value)
    {
        // Compares against the stored mode. Since mode starts at 0, IsModeChanged(3) returns true
        // and IsModeChanged(0) returns false.
        return this.mode != value;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsLockedState()
    {
        return this.isLocked;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsMinimized()
    {
        return this.isMinimized;
    }
    public unsafe void SetDirty([MarshalAs(UnmanagedType.U1)] bool value)
    {
        // These setters pass core itself, cast as ib; the letter and argument type pick the
        // overload, so SetDirty (int) and SetOpacity (float) both use Module1.a.
        Module1.a((ib*) this.core, value ? 1 : 0);
    }
    public unsafe void SetOpacity(float value)
    {
        Module1.a((ib*) this.core, value);
    }
    public unsafe void SetRotation(float value)
    {
        Module1.b((ib*) this.core, value);
    }
    public unsafe void SetSmoothing([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.b((ib*) this.core, value ? 1 : 0);
    }
    public unsafe void SetSpeed(float value)
    {
        Module1.c((ib*) this.core, value);
    }
    public unsafe void SetGain(float value)
    {
        Module1.d((ib*) this.core, value);
    }
    public unsafe void SetLooping([MarshalAs(UnmanagedType.U1)] bool value)
    {
        // These setters go to the part at byte offset 40 of core, like the Level setter,
        // SetEnabled and SetCount.
        Module1.c((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    public unsafe void SetVolume(float value)
    {
        Module1.c((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetPanning(float value)
    {
        Module1.d((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetPitch(float value)
    {
        Module1.e((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetFadeIn(float value)
    {
        Module1.f((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetVisible([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.d((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    public unsafe void SetFadeOut(float value)
    {
        Module1.g((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetMuted([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.e((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    public unsafe void SetTempo(float value)
    {
        Module1.h((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetBalance(float value)
    {
        Module1.i((mm*)((byte*)this.core + 40), value);
    }
    public unsafe void SetReverse([MarshalAs(UnmanagedType.U1)] bool value)
    {
        Module1.f((mm*)((byte*)this.core + 40), value ? 1 : 0);
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Both branches free the native memory, so native cleanup runs the same way on Dispose and
        // in any other case.
        if (disposing)
        {
            this.FreeNativeMemory();
        }
        else
        {
            this.FreeNativeMemory();
        }
    }
    public void Dispose()
    {
        this.Dispose(true);
        // Tells the runtime not to finalize this object, since its native memory was just freed.
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Native code calls these delegates with cdecl. Any instance handed to native code must stay
    /// referenced from managed code, or the garbage collector may collect it while native code
    /// still holds it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void NotifyCallback();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrameCallback(int frame, int milliseconds, IntPtr surface);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void BufferCallback(IntPtr p0, int p1, int p2);
    /// <summary>
    /// Codes for native results: Ok is zero and both device codes are negative.
    /// </summary>
    public enum ResultCode
    {
        DeviceNotReset = -2005530519,
        DeviceLost = -2005530520,
        Ok = 0
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PointerCallback(IntPtr p0);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void EventCallback(int p0, IntPtr p1);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CompleteCallback();
}
