/*
 * Wraps two MediaEngine instances behind one player API. The primary engine handles loading,
 * rendering, seeking, audio settings and callbacks; the secondary engine serves Probe,
 * CompleteRead and the secondary time, length and range queries. Each setting setter stores its
 * value in a hist field and then forwards it to the engine. When the native callbacks are enabled,
 * the engine calls back into ReapplyPlaybackSettings and ReapplyEffectSettings, which send those
 * stored values again. Initialize must run before most members, since many of them dereference the
 * primary engine without a null check. Dispose unregisters both callbacks and frees their GC
 * handles.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class VideoPlayer : IDisposable {
	// member variables
	private bool deleted = false;
	/// <summary>
	/// Primary engine, null until Initialize; almost every operation goes through it.
	/// </summary>
	MediaEngine chronoReader;
	/// <summary>
	/// Secondary engine; Probe attaches it to the owner window and to the primary engine before
	/// probing.
	/// </summary>
	MediaEngine secondaryReader;

	// Unmanaged handle storage
	GCHandle frameCallbackHandle;
	/// <summary>
	/// Keep the delegates given to native code reachable so the GC cannot collect them while the
	/// engine may still call them; each handle is valid only while its matching Assigned flag is
	/// true.
	/// </summary>
	GCHandle eventCallbackHandle;
	/// <summary>
	/// These flags stop a second registration and a second Free of the same handle.
	/// </summary>
	bool frameCallbackAssigned;
	bool eventCallbackAssigned;
	/// <summary>
	/// Native owner pointer, passed as void* to Render and to the secondary engine's AttachTo.
	/// </summary>
	IntPtr owner;
	/// <summary>
	/// Output size set by SetOffset; Render uses it, and GetPosition and GetFrameInfo report it.
	/// </summary>
	int outputWidth;
	int outputHeight;
	/// <summary>
	/// While true, SetPosition and SetStartOffset write only the pending fields and do not touch
	/// the engine.
	/// </summary>
	bool enabled;
	bool active;
	/// <summary>
	/// Read by SetLevel so that a level change made while muted still sends MUTELEVEL to the
	/// engine.
	/// </summary>
	bool muted;

	// history storage
	double histPosition;
	/// <summary>
	/// The hist fields record the last value sent for each setting; the public getters read these,
	/// and the callbacks replay them into the engine.
	/// </summary>
	double histStartOffset;
	double histBalance;
	double histBass;
	double histPan;
	double histGain;
	double histDepth;
	double histCutoff;
	bool histReverse;
	double histRate;
	bool histLooped;
	double histPitch;
	bool histRepeat;
	bool histSync;
	double histLevel;
	/// <summary>
	/// Fractions of the media length that bound seeks in ClampPosition and SetRelativePosition;
	/// ApplyRange moves them.
	/// </summary>
	double histPositionMin;
	double histPositionMax;
	/// <summary>
	/// Hold the values given while enabled is true, in place of applying them.
	/// </summary>
	double pendingPosition;
	double pendingStartOffset;
	/// <summary>
	/// Captured by FadeOut and restored by FadeIn; calling FadeIn without an earlier FadeOut
	/// restores 0 and false.
	/// </summary>
	double fadeSavedPosition;
	bool fadeSavedEnabled;

	// static variables
	#region Static Variables

	static double DEFAULTPOSITION = 1.0;
	/// <summary>
	/// The constructor copies these defaults into the hist fields, and the Default and Min/Max
	/// properties expose them.
	/// </summary>
	static double DEFAULTSTARTOFFSET = 0.0;
	static double DEFAULTBALANCE = 1.0;
	static double DEFAULTBASS = 0.0;
	static double DEFAULTPAN = 0.0;
	static double DEFAULTGAIN = 0.25;
	static double DEFAULTDEPTH = 200.0;
	static double DEFAULTCUTOFF = 16000.0;
	static double DEFAULTRATE = 100.0;
	static double DEFAULTPITCH = 1.0;
	static double DEFAULTLEVEL = 1.0;
	static double BALANCEMIN = 0.5;
	static double BALANCEDEFAULT = 1.0;
	static double BALANCEMAX = 2.0;
	static double PITCHSHIFTMIN = -12.0;
	static double PITCHSHIFTDEFAULT = 0.0;
	static double PITCHSHIFTMAX = 12.0;
	static double TRANSPOSEMIN = -12.0;
	static double TRANSPOSEDEFAULT = 0.0;
	static double TRANSPOSEMAX = 12.0;
	static double PANMIN = -1.0;
	static double PANMAX = 1.0;
	static double MIXMIN = 0.0;
	static double MIXMAX = 1.0;
	static double CUTOFFMIN = 0.0;
	static double CUTOFFMAX = 22050.0;
	static double FREQUENCYMIN = 0.0;
	static double FREQUENCYMAX = 22050.0;
	/// <summary>
	/// Level sent to the engine in place of histLevel while muted.
	/// </summary>
	static double MUTELEVEL = -100.0;
	static double PERCENTMIN = 0.0;
	static double PERCENTDEFAULT = 50.0;
	static double PERCENTMAX = 100.0;

	#endregion

	public delegate void StateChangedHandler(object sender, EventArgs e);
	public delegate void ProgressChangedHandler(object sender, EventArgs e);
	public unsafe delegate void RenderCallback(void* context);
	public unsafe delegate void SeekCallback(void* context, int frame);
	public unsafe delegate void CompleteCallback(void* context);
	public unsafe delegate void FrameDoneCallback(void* context);

	/// <summary>
	/// Returns 0x0 before Initialize.
	/// </summary>
	public Size VideoSize {
		get {
			return (chronoReader != null) ? chronoReader.GetVideoSize() : new Size(0, 0);
		}
	}
	public bool IsDeleted {
		get { return deleted; }
		// A plain flag; setting it releases nothing.
		set { deleted = value; }
	}
	public double DefaultPosition { get { return DEFAULTPOSITION; } }
	public double DefaultStartOffset { get { return DEFAULTSTARTOFFSET; } }
	public double DefaultBalance { get { return DEFAULTBALANCE; } }
	public double DefaultBass { get { return DEFAULTBASS; } }
	public double DefaultPan { get { return DEFAULTPAN; } }
	public double DefaultGain { get { return DEFAULTGAIN; } }
	public double DefaultDepth { get { return DEFAULTDEPTH; } }
	public double DefaultCutoff { get { return DEFAULTCUTOFF; } }
	public double DefaultRate { get { return DEFAULTRATE; } }
	public double DefaultPitch { get { return DEFAULTPITCH; } }
	public double DefaultLevel { get { return DEFAULTLEVEL; } }
	public double BalanceMin { get { return BALANCEMIN; } }
	public double BalanceDefault { get { return BALANCEDEFAULT; } }
	public double BalanceMax { get { return BALANCEMAX; } }
	public double PitchShiftMin { get { return PITCHSHIFTMIN; } }
	public double PitchShiftDefault { get { return PITCHSHIFTDEFAULT; } }
	public double PitchShiftMax { get { return PITCHSHIFTMAX; } }
	public double PanMin { get { return PANMIN; } }
	public double PanMax { get { return PANMAX; } }
	public double MixMin { get { return MIXMIN; } }
	public double MixMax { get { return MIXMAX; } }
	public double CutoffMin { get { return CUTOFFMIN; } }
	public double CutoffMax { get { return CUTOFFMAX; } }
	public double FrequencyMin { get { return FREQUENCYMIN; } }
	public double FrequencyMax { get { return FREQUENCYMAX; } }
	public double TransposeMin { get { return TRANSPOSEMIN; } }
	public double TransposeDefault { get { return TRANSPOSEDEFAULT; } }
	public double TransposeMax { get { return TRANSPOSEMAX; } }
	public double PercentMin { get { return PERCENTMIN; } }
	public double PercentDefault { get { return PERCENTDEFAULT; } }
	public double PercentMax { get { return PERCENTMAX; } }
	/// <summary>
	/// While enabled, SetPosition does not update histPosition, so Position keeps the last applied
	/// value.
	/// </summary>
	public double Position { get { return histPosition; } }
	public double StartOffset { get { return histStartOffset; } }
	public double Balance { get { return histBalance; } }
	public double Bass { get { return histBass; } }
	public double Pan { get { return histPan; } }
	public double Gain { get { return histGain; } }
	public double Depth { get { return histDepth; } }
	public double Cutoff { get { return histCutoff; } }
	public double Rate { get { return histRate; } }
	public double Pitch { get { return histPitch; } }
	public double Level { get { return histLevel; } }
	public double PositionMin { get { return histPositionMin; } }
	public double PositionMax { get { return histPositionMax; } }
	/// <summary>
	/// Passes through to the engine; the getter returns 0 and the setter is ignored before
	/// Initialize.
	/// </summary>
	public float CurrentView {
		get {
			return chronoReader != null ? chronoReader.GetCurrentView() : 0f;
		}
		set {
			if (chronoReader != null) chronoReader.SetCurrentView(value);
		}
	}

	/// <summary>
	/// Only sets defaults and creates no engine, so Initialize must follow; reverse and looped
	/// start out true.
	/// </summary>
	public VideoPlayer() {
		frameCallbackAssigned = false;
		eventCallbackAssigned = false;
		outputWidth = 0;
		outputHeight = 0;
		enabled = false;
		active = false;

		// default history settings variables
		histPosition = DEFAULTPOSITION;
		histStartOffset = DEFAULTSTARTOFFSET;
		histBalance = DEFAULTBALANCE;
		histBass = DEFAULTBASS;
		histPan = DEFAULTPAN;
		histGain = DEFAULTGAIN;
		histDepth = DEFAULTDEPTH;
		histCutoff = DEFAULTCUTOFF;
		histReverse = true;
		histRate = DEFAULTRATE;
		histLooped = true;
		histPitch = DEFAULTPITCH;
		histRepeat = false;
		histSync = false;
		histLevel = DEFAULTLEVEL;
		histPositionMin = 0.0;
		histPositionMax = 1.0;
		pendingPosition = DEFAULTPOSITION;
		pendingStartOffset = DEFAULTSTARTOFFSET;
		deleted = false;
	}

	/// <summary>
	/// Stores the owner used later by Render and Probe, then creates both engines.
	/// </summary>
	public void Initialize(IntPtr nativeOwner) {
		owner = nativeOwner;
		// create the Managed Player interface
		this.chronoReader = new MediaEngine();
		this.secondaryReader = new MediaEngine();
	}

	/// <summary>
	/// Before Initialize, or with a null delegate, the handler is silently dropped.
	/// </summary>
	public void AddEndHandler(MediaEngine.EndCallback deleg) {
		if (this.chronoReader != null && deleg != null) {
			this.chronoReader.AddEndHandler(deleg);
		}
	}
	public void AddFrameHandler(MediaEngine.FrameCallback deleg) {
		if (this.chronoReader != null && deleg != null) {
			this.chronoReader.AddFrameHandler(deleg);
		}
	}
	public void AddErrorHandler(MediaEngine.ErrorCallback deleg) {
		if (this.chronoReader != null && deleg != null) {
			this.chronoReader.AddErrorHandler(deleg);
		}
	}
	public void AddStateHandler(MediaEngine.StateCallback deleg) {
		if (this.chronoReader != null && deleg != null) {
			this.chronoReader.AddStateHandler(deleg);
		}
	}
	public void AddSecondaryFrameHandler(MediaEngine.FrameCallback deleg) {
		if (this.secondaryReader != null && deleg != null) {
			this.secondaryReader.AddFrameHandler(deleg);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetPosition(ref int outWidth, ref int outHeight) {
		bool hasAspectRatio = false;
		if (this.chronoReader.IsLoaded()) {
			hasAspectRatio = this.chronoReader.HasAspectRatio();
			if (this.chronoReader.IsOpen()) {
				outWidth = (int)this.chronoReader.GetNativeWidth();
				outHeight = (int)this.chronoReader.GetNativeHeight();
			} else {
				outWidth = this.outputWidth;
				outHeight = this.outputHeight;
			}
		} else {
			outWidth = 0;
			outHeight = 0;
		}
		return hasAspectRatio;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool SeekToFrame(int frame, ref int scaledHeight, ref int scaledWidth) {
		bool result = false;
		if (this.chronoReader.IsLoaded()) {
			result = this.chronoReader.SeekToFrame(frame);
			scaledHeight = this.chronoReader.GetScaledHeight();
			scaledWidth = this.chronoReader.GetScaledWidth();
		} else {
			scaledHeight = 0;
			scaledWidth = 0;
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool SeekToTime(double time, ref int scaledHeight, ref int scaledWidth) {
		bool result = false;
		if (this.chronoReader.IsLoaded()) {
			result = this.chronoReader.SeekToTime(time);
			scaledHeight = this.chronoReader.GetScaledHeight();
			scaledWidth = this.chronoReader.GetScaledWidth();
		} else {
			scaledHeight = 0;
			scaledWidth = 0;
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetFrameInfo(ref int outWidth, ref int outHeight) {
		bool result = false;
		if (this.chronoReader.IsLoaded()) {
			result = this.chronoReader.GetFrameInfo();
			outWidth = this.outputWidth;
			outHeight = this.outputHeight;
		} else {
			outWidth = 0;
			outHeight = 0;
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsReady() {
		return this.chronoReader.IsReady();
	}
	/// <summary>
	/// Each handle getter returns IntPtr.Zero before Initialize.
	/// </summary>
	public IntPtr GetVideoHandle() {
		return (this.chronoReader != null) ? this.chronoReader.GetPrimaryHandle() : IntPtr.Zero;
	}
	public IntPtr GetOverlayHandle() {
		return (this.chronoReader != null) ? this.chronoReader.GetSecondaryHandle() : IntPtr.Zero;
	}
	public IntPtr GetSurfaceHandle() {
		return (this.chronoReader != null) ? this.chronoReader.GetTertiaryHandle() : IntPtr.Zero;
	}
	public MediaEngine.MediaFormat GetMediaFormat() {
		return this.chronoReader.GetMediaFormat();
	}
	public double GetLength() {
		return (chronoReader != null) ? chronoReader.GetLength() : 0.0;
	}
	public double GetCurrentTime() {
		return (chronoReader != null) ? chronoReader.GetCurrentTime() : 0.0;
	}
	public double GetSecondaryTime() {
		return (secondaryReader != null) ? secondaryReader.GetCurrentTime() : 0.0;
	}
	public double GetPanelHeight() {
		// Fixed value whenever the engine exists, 0 otherwise.
		return (chronoReader != null) ? 512.0 : 0.0;
	}
	public double GetSecondaryLength() {
		return (secondaryReader != null) ? secondaryReader.GetLength() : 0.0;
	}
	/// <summary>
	/// Length of the secondary engine's range, end minus start; for example, a range of 2.0 to 7.5
	/// gives 5.5, and no secondary engine gives 0.
	/// </summary>
	public double GetRemaining() {
		double rangeStart = 0.0;
		double rangeEnd = 0.0;
		if (secondaryReader != null) {
			rangeStart = secondaryReader.GetRangeStart();
			rangeEnd = secondaryReader.GetRangeEnd();
		}
		return rangeEnd - rangeStart;
	}
	/// <summary>
	/// Only stores the size; it takes effect on the next Render and in the size-reporting methods.
	/// </summary>
	public void SetOffset(int width, int height) {
		outputWidth = width;
		outputHeight = height;
	}

	/// <summary>
	/// Returns NoEngine before Initialize. Pause keeps the current position, while Stop also
	/// rewinds and flushes the secondary queue before the engine renders into the owner at the
	/// SetOffset size. The wait cursor is restored on both return paths.
	/// </summary>
	public unsafe LoadResult Render(bool pause) {
		if (chronoReader == null) {
			return LoadResult.NoEngine;
		}
		Cursor previousCursor = Cursor.Current;
		Cursor.Current = Cursors.WaitCursor;
		chronoReader.IsLooping();
		if (pause) {
			Pause();
		} else {
			Stop();
		}
		LoadResult result = chronoReader.Render((void*)owner, true, outputWidth, outputHeight);
		if (result != LoadResult.Ok) {
			Cursor.Current = previousCursor;
			return result;
		}
		Cursor.Current = previousCursor;
		return LoadResult.Ok;
	}
	public void FlushQueues() {
		if (chronoReader != null) {
			chronoReader.FlushQueue();
		}
		if (secondaryReader != null) {
			secondaryReader.FlushQueue();
		}
	}
	/// <summary>
	/// Unlike Pause, rewinds the primary engine and also flushes the secondary queue.
	/// </summary>
	public void Stop() {
		if (chronoReader != null) {
			chronoReader.Halt();
			chronoReader.FlushQueue();
			chronoReader.Rewind();
		}
		if (secondaryReader != null) {
			secondaryReader.FlushQueue();
		}
	}
	public void Reset() {
		if (chronoReader != null) {
			chronoReader.Reset();
		}
	}
	public void Pause() {
		if (chronoReader != null) {
			chronoReader.Halt();
			chronoReader.FlushQueue();
		}
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsLoaded() {
		return (chronoReader != null) ? chronoReader.IsLoaded() : false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool HasVideo() {
		return (chronoReader != null) ? chronoReader.HasVideo() : false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsLooping() {
		return (chronoReader != null) ? chronoReader.IsLooping() : false;
	}
	/// <summary>
	/// Clears enabled before calling SetPosition so the scaled value is applied at once rather than
	/// parked in pendingPosition; for example, position 0.8 with factor 0.5 sends 0.4.
	/// </summary>
	public void FadeOut(double factor) {
		fadeSavedPosition = histPosition;
		fadeSavedEnabled = enabled;
		enabled = false;
		chronoReader.SetEnabled(false);
		SetPosition(histPosition * factor);
	}
	/// <summary>
	/// SetPosition runs while enabled is still false, so the saved position is applied before the
	/// saved enabled state returns.
	/// </summary>
	public void FadeIn() {
		SetPosition(fadeSavedPosition);
		enabled = fadeSavedEnabled;
		chronoReader.SetEnabled(enabled);
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CanSeek() {
		return chronoReader.CanSeek();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsOpen() {
		return chronoReader.IsOpen();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool HasAudio() {
		return chronoReader.HasAudio();
	}
	/// <summary>
	/// Reports Active when no engine exists; Inactive only when the engine says it is stopped.
	/// </summary>
	public PlayState GetPlayState() {
		if (chronoReader == null) {
			return PlayState.Active;
		}
		return chronoReader.IsStopped() ? PlayState.Inactive : PlayState.Active;
	}
	public PlayState GetSecondaryPlayState() {
		if (secondaryReader == null) {
			return PlayState.Active;
		}
		return secondaryReader.IsStopped() ? PlayState.Inactive : PlayState.Active;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsSecondaryLooping() {
		return (secondaryReader != null) ? secondaryReader.IsLooping() : false;
	}
	public StatusCode GetLastError() {
		// Without an engine, returns this fixed default code; otherwise the engine's code is cast
		// to StatusCode.
		StatusCode code = StatusCode.Code65535;
		if (chronoReader != null) {
			code = (StatusCode)chronoReader.GetLastError();
		}
		return code;
	}
	/// <summary>
	/// Fits the native aspect ratio inside the box. Native 1920x1080 gives an aspect of 1.778; in
	/// an 800x600 box the width at max height is 1066.7, which is not below 800, so the result is
	/// 800x450. In a 1200x600 box the result is 1066.7x600. An unknown native size gives a square
	/// with the smaller side.
	/// </summary>
	public SizeF ComputeFitSize(double maxWidth, double maxHeight) {
		SizeF fitSize = new SizeF(0f, 0f);
		double nativeWidth = chronoReader.GetNativeWidth();
		double nativeHeight = chronoReader.GetNativeHeight();
		if (nativeWidth > 0.0 && nativeHeight > 0.0) {
			double aspect = nativeWidth / nativeHeight;
			double widthAtMaxHeight = aspect * maxHeight;
			if (maxWidth > widthAtMaxHeight) {
				fitSize.Width = (float)widthAtMaxHeight;
				fitSize.Height = (float)maxHeight;
			} else {
				fitSize.Width = (float)maxWidth;
				fitSize.Height = (float)(maxWidth / aspect);
			}
		} else {
			float side = (float)Math.Min(maxWidth, maxHeight);
			fitSize.Width = side;
			fitSize.Height = side;
		}
		return fitSize;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool EnableFrameCallback() {
		if (frameCallbackAssigned) {
			return false;
		}
		MediaEngine.FrameReadyCallback callback = new MediaEngine.FrameReadyCallback(ReapplyPlaybackSettings);
		try {
			frameCallbackHandle = GCHandle.Alloc(callback);
		} catch (Exception ex) {
			Debug.WriteLine(ex.Message);
			return false;
		}
		try {
			Marshal.GetFunctionPointerForDelegate(callback);
			chronoReader.SetFrameReadyCallback(callback);
		} catch (Exception ex) {
			frameCallbackHandle.Free();
			Debug.WriteLine(ex.Message);
			return false;
		}
		frameCallbackAssigned = true;
		return true;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool EnableEventCallback() {
		if (eventCallbackAssigned) {
			return false;
		}
		MediaEngine.ProgressCallback callback = new MediaEngine.ProgressCallback(ReapplyEffectSettings);
		try {
			eventCallbackHandle = GCHandle.Alloc(callback);
		} catch (Exception ex) {
			Debug.WriteLine(ex.Message);
			return false;
		}
		try {
			Marshal.GetFunctionPointerForDelegate(callback);
			chronoReader.SetProgressCallback(callback);
		} catch (Exception ex) {
			eventCallbackHandle.Free();
			Debug.WriteLine(ex.Message);
			return false;
		}
		eventCallbackAssigned = true;
		return true;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool DisableFrameCallback() {
		if (frameCallbackAssigned) {
			chronoReader.SetFrameReadyCallback(null);
			frameCallbackHandle.Free();
			frameCallbackAssigned = false;
			return true;
		}
		return false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool DisableEventCallback() {
		if (eventCallbackAssigned) {
			chronoReader.SetProgressCallback(null);
			eventCallbackHandle.Free();
			eventCallbackAssigned = false;
			return true;
		}
		return false;
	}

	public void SetPaused(bool paused) {
		chronoReader.SetPaused(paused);
	}
	public void SetChannel(int channel) {
		chronoReader.SetChannel(channel);
	}
	public int GetWidth() {
		return chronoReader.GetWidth();
	}
	public int GetTotalFrames() {
		return (int)chronoReader.GetNativeWidth();
	}
	public int GetFrameRate() {
		return (int)chronoReader.GetNativeHeight();
	}
	public int GetVideoWidth() {
		return chronoReader.GetVideoWidth();
	}
	public int GetVideoHeight() {
		return chronoReader.GetVideoHeight();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool HasVideoStream() {
		return chronoReader.HasVideoStream();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsRunning() {
		return chronoReader.IsRunning();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsFlagSet(int flag) {
		return (chronoReader != null) ? chronoReader.IsFlagSet(flag) : false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsDoneSeeking() {
		return !chronoReader.IsBusy();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsBusy() {
		return (chronoReader != null) ? chronoReader.IsBusy() : false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool Configure(int width, int height, int index) {
		chronoReader.ResetConfiguration();
		chronoReader.SetIndex(index);
		return chronoReader.SetOutputSize(width, height);
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool ApplyPosition(int index) {
		if (!chronoReader.IsSeekable()) {
			return false;
		}
		chronoReader.SetIndex(index);
		bool applied = chronoReader.ApplyPending();
		return chronoReader.IsRecording() | applied;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsSeekable() {
		return chronoReader.IsSeekable();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsRecording() {
		return (chronoReader != null) ? chronoReader.IsRecording() : false;
	}

	/// <summary>
	/// Does nothing before Initialize, not even updating muted; unmuting restores histLevel.
	/// </summary>
	public void SetMuted(bool mute) {
		if (chronoReader != null) {
			muted = mute;
			if (mute) {
				chronoReader.Level = (float)MUTELEVEL;
			} else {
				chronoReader.Level = (float)histLevel;
			}
		}
	}
	/// <summary>
	/// While enabled, only pendingPosition changes; otherwise the value is recorded and applied.
	/// </summary>
	public void SetPosition(double value) {
		if (chronoReader != null) {
			chronoReader.GetCurrentTime();
			if (!enabled) {
				histPosition = value;
				chronoReader.SetPosition((float)value);
			} else {
				pendingPosition = value;
			}
		}
	}
	/// <summary>
	/// Unlike SetPosition, the pending value is stored while enabled even before Initialize.
	/// </summary>
	public void SetStartOffset(double value) {
		if (!enabled) {
			if (chronoReader != null) {
				histStartOffset = value;
				chronoReader.SetStartOffset((float)value);
			}
		} else {
			pendingStartOffset = value;
		}
	}
	/// <summary>
	/// This setter and the ones after it record the value, then forward it without a null check;
	/// the recorded values are what the callbacks replay.
	/// </summary>
	public void SetSync(bool value) {
		histSync = value;
		chronoReader.SetSync(value);
	}
	public void SetBalance(double value) {
		histBalance = value;
		chronoReader.SetBalance((float)value);
	}
	public void SetBass(double value) {
		histBass = value;
		chronoReader.SetBass((float)value);
	}
	public void SetPan(double value) {
		histPan = value;
		chronoReader.SetPanning((float)value);
	}
	public void SetGain(double value) {
		histGain = value;
		chronoReader.SetGain((float)value);
	}
	public void SetDepth(double value) {
		histDepth = value;
		chronoReader.SetDepth((float)value);
	}
	public void SetCutoff(double value) {
		histCutoff = value;
		chronoReader.SetCutoff((float)value);
	}
	public void SetReverse(bool value) {
		histReverse = value;
		chronoReader.SetReverse(value);
	}
	public void SetRate(double value) {
		histRate = value;
		chronoReader.SetRate((float)value);
	}
	public void SetLooped(bool value) {
		histLooped = value;
		chronoReader.SetLooping(value);
	}
	public void SetRepeat(bool value) {
		histRepeat = value;
		chronoReader.SetRepeat(value);
	}
	/// <summary>
	/// The value sets a dry/wet mix: wet = value and dry = 1 - value, so 0.25 gives dry 0.75 and
	/// wet 0.25, and the default 1.0 gives dry 0.
	/// </summary>
	public void SetPitch(double value) {
		histPitch = value;
		chronoReader.SetDryLevel((float)(1.0 - value));
		chronoReader.SetWetLevel((float)value);
	}
	/// <summary>
	/// Records the level even while muted; the engine keeps receiving MUTELEVEL until
	/// SetMuted(false).
	/// </summary>
	public void SetLevel(double value) {
		if (chronoReader != null) {
			histLevel = value;
			chronoReader.Level = (float)(muted ? MUTELEVEL : value);
		}
	}
	/// <summary>
	/// Forwards the value to the engine's Seek.
	/// </summary>
	public void SetTempo(double value) {
		if (chronoReader != null) {
			chronoReader.Seek(value);
		}
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CanSetTime(double time) {
		if (chronoReader == null) {
			return false;
		}
		return chronoReader.SetRange(time, chronoReader.GetRangeEnd());
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CanSetDuration(double time) {
		if (chronoReader == null) {
			return false;
		}
		return chronoReader.SetRange(chronoReader.GetRangeStart(), time);
	}
	/// <summary>
	/// Relative seek clamped to length times the min and max fractions. With length 100, min 0.1,
	/// max 0.9, current 85 and delta 10, the target 95 becomes 90. The max clamp runs last, so it
	/// wins if min exceeds max.
	/// </summary>
	public void ClampPosition(double delta) {
		double target = chronoReader.GetCurrentTime() + delta;
		target = Math.Max(target, GetLength() * histPositionMin);
		target = Math.Min(target, GetLength() * histPositionMax);
		if (chronoReader != null) {
			chronoReader.Seek(target);
		}
	}
	/// <summary>
	/// Toggles deferral of position and start offset, and forwards the state to the engine.
	/// </summary>
	public void SetEnabled(bool value) {
		enabled = value;
		chronoReader.SetEnabled(value);
	}
	public void SetActive(bool value) {
		active = value;
		chronoReader.SetActive(value);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public bool OpenFile(string fileName, int width, int height, int index, bool flag, bool useIndex) {
		Cursor previousCursor = Cursor.Current;
		Cursor.Current = Cursors.WaitCursor;
		if (!File.Exists(fileName)) {
			Cursor.Current = previousCursor;
			return false;
		}
		chronoReader.Close();
		chronoReader.ClearQueue();
		if (useIndex) {
			if (!chronoReader.Open(fileName, flag, index) || !chronoReader.SetOutputSize(width, height)) {
				Cursor.Current = previousCursor;
				return false;
			}
		} else if (!chronoReader.Open(fileName, flag)) {
			Cursor.Current = previousCursor;
			return false;
		}
		chronoReader.BuildGraph();
		chronoReader.Run();
		Cursor.Current = previousCursor;
		return true;
	}
	/// <summary>
	/// Attaches the secondary engine to the owner and the primary engine, then probes using the
	/// primary graph; an Ok result with no video becomes NoVideo.
	/// </summary>
	public unsafe ProbeResult Probe(string fileName) {
		secondaryReader.AttachTo((void*)owner, chronoReader);
		ProbeResult result = secondaryReader.Probe(chronoReader.GetGraph(), fileName);
		if (result == ProbeResult.Ok && !secondaryReader.HasVideo()) {
			return ProbeResult.NoVideo;
		}
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CompleteRead() {
		bool looping = secondaryReader.IsLooping();
		secondaryReader.FlushQueue();
		return looping;
	}
	/// <summary>
	/// Clamps the value to 0..total, turns it into a fraction and bounds it by the min and max
	/// fractions before seeking. Value 30 of total 120 gives 0.25; with a length of 200 the seek
	/// goes to 50. A total of 0 makes the fraction NaN.
	/// </summary>
	public void SetRelativePosition(double value, double total) {
		double fraction = Math.Min(Math.Max(0.0, value), total) / total;
		fraction = Math.Min(Math.Max(histPositionMin, fraction), histPositionMax);
		double target = chronoReader.GetLength() * fraction;
		if (chronoReader != null) {
			chronoReader.Seek(target);
		}
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool ApplyRange(bool isStart, double value, double total, bool apply) {
		bool result = isStart;
		double fraction = Math.Min(Math.Max(0.0, value), total) / total;
		if ((isStart && fraction < histPositionMax) || fraction < histPositionMin) {
			if (!isStart) {
				result = true;
				histPositionMax = histPositionMin;
			}
			histPositionMin = fraction;
			double rangeStart = chronoReader.GetLength() * fraction;
			if (apply) {
				if (rangeStart > chronoReader.GetCurrentTime() && chronoReader != null) {
					chronoReader.Seek(rangeStart);
				}
				CanSetTime(rangeStart);
			}
		} else {
			if (isStart) {
				result = false;
				histPositionMin = histPositionMax;
			}
			histPositionMax = fraction;
			if (apply) {
				CanSetDuration(chronoReader.GetLength() * fraction);
			}
		}
		return result;
	}

	/// <summary>
	/// Invoked by the engine through the frame-ready callback; replays the recorded values, using
	/// histPosition and never the pending values.
	/// </summary>
	private void ReapplyPlaybackSettings() {
		chronoReader.SetPosition((float)histPosition);
		chronoReader.SetStartOffset((float)histStartOffset);
		chronoReader.SetSync(histSync);
		chronoReader.SetBalance((float)histBalance);
		chronoReader.SetBass((float)histBass);
		chronoReader.SetEnabled(enabled);
	}
	/// <summary>
	/// Invoked through the progress callback; replays the effect settings, deriving dry and wet
	/// from histPitch as SetPitch does.
	/// </summary>
	private void ReapplyEffectSettings() {
		chronoReader.SetPanning((float)histPan);
		chronoReader.SetGain((float)histGain);
		chronoReader.SetDepth((float)histDepth);
		chronoReader.SetCutoff((float)histCutoff);
		chronoReader.SetReverse(histReverse);
		chronoReader.SetRate((float)histRate);
		chronoReader.SetLooping(histLooped);
		chronoReader.SetDryLevel((float)(1.0 - (float)histPitch));
		chronoReader.SetWetLevel((float)histPitch);
		chronoReader.SetRepeat(histRepeat);
		chronoReader.SetActive(active);
	}

	/// <summary>
	/// Unregisters both callbacks whatever the value of disposing; each Disable call returns early
	/// when nothing is registered, so repeated calls do no more.
	/// </summary>
	protected virtual void ReleaseResources(bool disposing) {
		DisableFrameCallback();
		DisableEventCallback();
	}
	public void Dispose() {
		ReleaseResources(true);
		GC.SuppressFinalize(this);
	}
}
