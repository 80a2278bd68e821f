/// <summary>
/// What Probe reports: NoVideo for a readable file without a video stream, Failed when the file
/// cannot be read as media.
/// </summary>
public enum ProbeResult {
    Ok,
    NoVideo,
    Failed,
}
