/// <summary>
/// Internal struct with a static Assign method taking target and source NativeRef pointers.
/// </summary>
internal struct NativeRef {
    public static unsafe void Assign(NativeRef* target, NativeRef* source) {
    }
}
