/// <summary>
/// Three sample quality levels, from Low at zero up to High at two.
/// </summary>
public enum SampleQuality {
    High = 2,
    Medium = 1,
    Low = 0,
}
