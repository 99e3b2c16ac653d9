/*
 * Parses the arguments of the mobile cast host mode into one options object whose properties start
 * at their defaults and change only when their flag appears. Parse walks the array once, left to
 * right: switch flags set a boolean, and value flags consume the following argument through the
 * local Value helper, with numbers passing through Int, which also enforces a per-flag minimum.
 * Each case only assigns, so a repeated flag takes its last value. PrintHelp only writes the usage
 * text; Parse never calls it and just records ShowHelp for the caller.
 */
using System.Globalization;
using System.IO;

namespace KantaiCommsRoom.Windows.RemoteAccess;

/// <summary>
/// The command line of <c>--mobile-cast-host</c>. Every value flag takes the next argument; an
/// unknown flag or a missing or unreadable value throws ArgumentException.
/// </summary>
internal sealed class MobileCastHostOptions
{
    public bool ShowHelp { get; private set; }
    public string? PublicOrigin { get; private set; }
    public string AuthDirectory { get; private set; } = MobileDevicePairingStore.DefaultDirectory;
    /// <summary>
    /// Built once from the default pairing directory, so passing --auth-dir does not move the
    /// artifacts; only --artifact-dir does.
    /// </summary>
    public string ArtifactDirectory { get; private set; } =
        Path.Combine(MobileDevicePairingStore.DefaultDirectory, "artifacts");
    /// <summary>
    /// Stays null unless --pid is given; Parse accepts --pid and --process-name together and keeps
    /// both.
    /// </summary>
    public int? ProcessId { get; private set; }
    public string ProcessName { get; private set; } = "KantaiCommsRoom";
    public bool IncludeOverlays { get; private set; }
    public int MaxWidth { get; private set; } = 1920;
    public int MaxHeight { get; private set; } = 1080;
    public string? InputPipeName { get; private set; }
    public bool AllowInput { get; private set; }
    public int QueueCapacity { get; private set; } = 256;
    /// <summary>
    /// 16 × 1024 × 1024 = 16,777,216 bytes; although the property is a long, --cache-bytes goes
    /// through Int, so the command line can only set 0 to int.MaxValue.
    /// </summary>
    public long CacheBytes { get; private set; } = 16L * 1024 * 1024;
    public string ListenAddress { get; private set; } = "127.0.0.1";
    public int Port { get; private set; } = 8787;
    public bool AudioEnabled { get; private set; } = true;
    public int Bitrate { get; private set; } = 6_000_000;
    public int Framerate { get; private set; } = 30;
    /// <summary>
    /// Zero until --startup-delay sets it, in whole seconds only.
    /// </summary>
    public TimeSpan StartupDelay { get; private set; } = TimeSpan.Zero;
    public bool DumpMp4 { get; private set; }
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes; --stream-buffer-bytes rejects anything under 1024.
    /// </summary>
    public int StreamBufferBytes { get; private set; } = 32 * 1024 * 1024;
    public bool TraceStream { get; private set; }
    public TimeSpan Duration { get; private set; } = TimeSpan.Zero;

    public static MobileCastHostOptions Parse(string[] args)
    {
        var options = new MobileCastHostOptions();
        for (var index = 0; index < args.Length; index++)
        {
            var name = args[index];
            // Value advances the loop index past the value it returns, so the loop's own increment
            // lands on the next flag: for ["--port", "9000", "--no-audio"], index 0 reads "9000"
            // and moves to 1, and the loop then goes to 2. A value flag in last position throws.
            // The next argument is taken even if it starts with "-".
            string Value() => index + 1 < args.Length
                ? args[++index]
                : throw new ArgumentException($"{name} には値が必要です。");
            // Text that is not an integer, that exceeds the int range, or that is below the
            // minimum all raise the same exception; with NumberStyles.Integer, "1,000" is
            // rejected, and "-5" parses but fails any minimum of 1.
            int Int(int minimum) => int.TryParse(Value(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= minimum
                ? value
                : throw new ArgumentException($"{name} の値が不正です。");
            // Flag names match exactly and case-sensitively; a "--flag=value" form is not
            // recognised and falls to the default case.
            switch (name)
            {
                case "-h" or "--help": options.ShowHelp = true; break;
                case "--public-origin": options.PublicOrigin = Value(); break;
                case "--auth-dir": options.AuthDirectory = Value(); break;
                case "--artifact-dir": options.ArtifactDirectory = Value(); break;
                case "--pid": options.ProcessId = Int(1); break;
                case "--process-name": options.ProcessName = Value(); break;
                case "--include-overlays": options.IncludeOverlays = true; break;
                case "--max-width": options.MaxWidth = Int(2); break;
                case "--max-height": options.MaxHeight = Int(2); break;
                case "--input-pipe": options.InputPipeName = Value(); break;
                case "--allow-input": options.AllowInput = true; break;
                case "--queue-capacity": options.QueueCapacity = Int(1); break;
                case "--cache-bytes": options.CacheBytes = Int(0); break;
                case "--listen": options.ListenAddress = Value(); break;
                case "--port": options.Port = Int(1); break;
                case "--no-audio": options.AudioEnabled = false; break;
                case "--bitrate": options.Bitrate = Int(1); break;
                case "--framerate": options.Framerate = Int(1); break;
                // Whole seconds, e.g. "--startup-delay 5" gives five seconds; zero is allowed.
                case "--startup-delay": options.StartupDelay = TimeSpan.FromSeconds(Int(0)); break;
                case "--dump-mp4": options.DumpMp4 = true; break;
                case "--stream-buffer-bytes": options.StreamBufferBytes = Int(1024); break;
                case "--trace-stream": options.TraceStream = true; break;
                case "--duration": options.Duration = TimeSpan.FromSeconds(Int(0)); break;
                default: throw new ArgumentException($"不明なオプションです: {name}");
            }
        }
        return options;
    }

    public static void PrintHelp()
    {
        // Raw string literal: the indentation up to the closing quotes is stripped from every
        // line.
        Console.WriteLine("""
            KantaiCommsRoom.exe --mobile-cast-host [options]
              --public-origin <url>       ブラウザの Origin (例: https://host.tailnet.ts.net)
              --pid <id> | --process-name <name>
              --auth-dir <dir>            ペアリング情報の保存先
              --artifact-dir <dir>        trace と dump の保存先
              --listen <ip> --port <n>    待ち受けアドレス (既定 127.0.0.1:8787)
              --input-pipe <name> --allow-input
              --include-overlays          オーバーレイを含めて画面から取り込む
              --max-width <px> --max-height <px> --bitrate <bps> --framerate <fps>
              --queue-capacity <n> --cache-bytes <n> --stream-buffer-bytes <n>
              --no-audio --startup-delay <s> --duration <s> --dump-mp4 --trace-stream
            """);
    }
}
