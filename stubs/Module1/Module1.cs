// Stand-in for the native module that the C++/CLI parts were compiled with: a DirectShow graph and
// a Direct3D 9 renderer, which are not rebuilt here. The opaque native types are empty structs used
// only through pointers to zeroed memory, and each member does the plain thing: setters store their
// value at their own offset of their object, the graph reads a file's length, native size and
// streams through TagLibSharp, and a() gives free heap memory back to the system.
using System;
using System.Runtime.InteropServices;

public struct iv { }
public struct n8 { }
public struct dh { }
public struct mm { }
public struct ib { }
public struct ph { }
public struct fm { }
public struct qs { }
public struct n4 { }
public struct ke { }
public struct c5 { }
public struct hl { }
public struct nw { }

/// <summary>
/// Layout of the core (iv, 312 bytes): ib at 0, mm at 40, the linked core at 304; the renderer's
/// video height at 92, depth at 96 and width at 108. The graph (ph, 24 bytes): length in seconds
/// (double) at 0, native width at 8, native height at 12, media types at 16.
/// </summary>
public static class Module1
{
    private const int E_FAIL = unchecked((int)0x80004005);
    private const int E_POINTER = unchecked((int)0x80004003);

    [DllImport("libc")]
    private static extern int malloc_trim(UIntPtr pad);

    public static bool a()
    {
        return malloc_trim(UIntPtr.Zero) != 0;
    }

    public static unsafe void* b(uint size)
    {
        void* memory = (void*)Marshal.AllocHGlobal((int)size);
        b(memory, (int)size);
        return memory;
    }
    public static unsafe void c(void* memory)
    {
        Marshal.FreeHGlobal((IntPtr)memory);
    }

    public static unsafe iv* a(iv* core, int flag) { b(core, 312); return core; }
    public static unsafe n8* a(n8* buffer) { b(buffer, 8); return buffer; }
    public static unsafe dh* a(dh* buffer) { b(buffer, 8); return buffer; }
    public static unsafe int d(n8* buffer) { return buffer != null ? 0 : E_POINTER; }
    public static unsafe int d(dh* buffer) { return buffer != null ? 0 : E_POINTER; }
    public static unsafe void a(iv* core, iv* other) { *(iv**)((byte*)core + 304) = other; }

    /// <summary>
    /// Reads the file into the graph; a negative HRESULT when it is missing or no media.
    /// </summary>
    public static unsafe int a(ph* graph, string file)
    {
        try
        {
            using (TagLib.File media = TagLib.File.Create(file))
            {
                *(double*)graph = media.Properties.Duration.TotalSeconds;
                a(graph, 8, media.Properties.VideoWidth);
                a(graph, 12, media.Properties.VideoHeight);
                a(graph, 16, (int)(media.Properties.MediaTypes & (TagLib.MediaTypes.Audio | TagLib.MediaTypes.Video)));
            }
            return 0;
        }
        catch (Exception)
        {
            return E_FAIL;
        }
    }
    /// <summary>
    /// Connects the graph to the renderer, which takes the video size and a depth of 32.
    /// </summary>
    public static unsafe void a(iv* core, ph* graph)
    {
        a(core, 108, *(int*)((byte*)graph + 8));
        a(core, 92, *(int*)((byte*)graph + 12));
        a(core, 96, 32);
    }

    public static unsafe void a(ib* p, int value) { a(p, 0, value); }
    public static unsafe void a(ib* p, float value) { a(p, 4, value); }
    public static unsafe void b(ib* p, float value) { a(p, 8, value); }
    public static unsafe void b(ib* p, int value) { a(p, 12, value); }
    public static unsafe void c(ib* p, float value) { a(p, 16, value); }
    public static unsafe void d(ib* p, float value) { a(p, 20, value); }
    public static unsafe void e(ib* p, float value) { a(p, 24, value); }

    public static unsafe void a(mm* p, int value) { a(p, 0, value); }
    public static unsafe void b(mm* p, int value) { a(p, 4, value); }
    public static unsafe void c(mm* p, int value) { a(p, 8, value); }
    public static unsafe void c(mm* p, float value) { a(p, 12, value); }
    public static unsafe void d(mm* p, float value) { a(p, 16, value); }
    public static unsafe void d(mm* p, int value) { a(p, 20, value); }
    public static unsafe void e(mm* p, float value) { a(p, 24, value); }
    public static unsafe void e(mm* p, int value) { a(p, 28, value); }
    public static unsafe void f(mm* p, float value) { a(p, 32, value); }
    public static unsafe void f(mm* p, int value) { a(p, 36, value); }
    public static unsafe void g(mm* p, float value) { a(p, 40, value); }
    public static unsafe void g(mm* p, int value) { a(p, 44, value); }
    public static unsafe void h(mm* p, float value) { a(p, 48, value); }
    public static unsafe void a(mm* p, float value) { a(p, 60, value); }
    public static unsafe void h(mm* p, int value) { a(p, 64, value); }
    public static unsafe void i(mm* p, float value) { a(p, 72, value); }
    public static unsafe void i(mm* p, int value) { a(p, 76, value); }
    public static unsafe void j(mm* p, float value) { a(p, 80, value); }
    public static unsafe void k(mm* p, float value) { a(p, 84, value); }
    public static unsafe void l(mm* p, float value) { a(p, 88, value); }
    public static unsafe void m(mm* p, float value) { a(p, 92, value); }
    public static unsafe void n(mm* p, float value) { a(p, 96, value); }
    public static unsafe void o(mm* p, float value) { a(p, 100, value); }
    public static unsafe void p(mm* p, float value) { a(p, 104, value); }
    public static unsafe void q(mm* p, float value) { a(p, 108, value); }

    private static unsafe void a(void* p, int offset, int value) { *(int*)((byte*)p + offset) = value; }
    private static unsafe void a(void* p, int offset, float value) { *(float*)((byte*)p + offset) = value; }
    private static unsafe void b(void* p, int size) { for (int i = 0; i < size; i++) ((byte*)p)[i] = 0; }
}
