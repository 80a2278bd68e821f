/// <summary>
/// What Render reports: NoEngine when the player has no engine, NoMedia when nothing is open.
/// </summary>
public enum LoadResult {
    Ok,
    NoEngine,
    NoMedia,
}
