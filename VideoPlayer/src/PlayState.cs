/// <summary>
/// Two playback states; GetPlayState reports Inactive only when the engine says stopped.
/// </summary>
public enum PlayState : int {
	Active = 1,
	Inactive = 0,
}
