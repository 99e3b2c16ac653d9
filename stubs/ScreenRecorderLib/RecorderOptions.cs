// Stand-in for ScreenRecorderLib's option types: plain settable holders for the values the cast host and
// the game recorder set.
namespace ScreenRecorderLib;

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }

    public OutputOptions? OutputOptions { get; set; }

    public AudioOptions? AudioOptions { get; set; }

    public MouseOptions? MouseOptions { get; set; }

    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = [];
}

/// <summary>
/// Only Video here; ScreenRecorderLib's RecorderMode also has Slideshow and Screenshot.
/// </summary>
public enum RecorderMode
{
    Video,
}

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }

    public ScreenSize? OutputFrameSize { get; set; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }

    public bool IsInputDeviceEnabled { get; set; }

    public bool IsOutputDeviceEnabled { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
}

/// <summary>
/// The library's enum also has UnconstrainedVBR, which this one lacks.
/// </summary>
public enum H264BitrateControlMode
{
    CBR,
    Quality,
}

/// <summary>
/// Baseline is missing here; the library's H264Profile also lists it.
/// </summary>
public enum H264Profile
{
    Main,
    High,
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }

    public H264Profile EncoderProfile { get; set; }
}

public sealed class VideoEncoderOptions
{
    public H264VideoEncoder? Encoder { get; set; }

    public int Bitrate { get; set; }

    public int Framerate { get; set; }

    public bool IsFragmentedMp4Enabled { get; set; }

    public bool IsHardwareEncodingEnabled { get; set; }

    public bool IsLowLatencyEnabled { get; set; }

    public bool IsMp4FastStartEnabled { get; set; }

    public bool IsFixedFramerate { get; set; }
}

public sealed record ScreenSize(int Width, int Height);

public sealed record ScreenRect(int Left, int Top, int Width, int Height);

public abstract class RecordingSourceBase
{
    public bool IsCursorCaptureEnabled { get; set; }

    public bool IsBorderRequired { get; set; }

    public ScreenRect? SourceRect { get; set; }
}

public sealed class DisplayRecordingSource(string deviceName) : RecordingSourceBase
{
    public string DeviceName { get; } = deviceName;
}

public sealed class WindowRecordingSource(nint handle) : RecordingSourceBase
{
    public nint Handle { get; } = handle;
}
