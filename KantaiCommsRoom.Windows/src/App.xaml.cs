/*
 * Starts the WPF desktop app. Main either hands off to a mobile-cast host mode chosen by the first
 * command-line argument, or runs Velopack's startup hook and then the WPF application. OnStartup
 * allows only one running instance through a named mutex, unless an environment variable skips
 * that check. It then sets up daily rolling Serilog files and a crash-log folder, hooks the three
 * unhandled-exception sources and process exit, and applies process-wide font and tooltip
 * defaults. The crash handlers share the static crashLogDirectory and write one timestamped text
 * file per fault. A separate static class decides whether a retreat advisory plays after a battle
 * result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using EventManager = System.Windows.EventManager;
using FrameworkElement = System.Windows.FrameworkElement;
using FontFamily = System.Windows.Media.FontFamily;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.RemoteAccess;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;
using Velopack;

namespace KantaiCommsRoom.Windows;

public partial class App : Application
{
    /// <summary>
    /// Set once in OnStartup. While crashLogDirectory is still null, for example during a crash
    /// before startup finishes, WriteCrashLog works out its own path.
    /// </summary>
    private static string? logDirectory;
    private static string? crashLogDirectory;
    /// <summary>
    /// Kept in a static field so the owned mutex stays alive and undisposed until the process ends,
    /// which keeps later launches blocked.
    /// </summary>
    private static Mutex? singleInstanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // args[1..] passes on the remaining arguments, or an empty array when only the flag is
        // given. This mode never creates App, so it skips the mutex, logging and font setup.
        if (args.Length > 0 && string.Equals(args[0], "--mobile-cast-host", StringComparison.Ordinal))
        {
            Environment.ExitCode = MobileCastHost.RunAsync(args[1..]).GetAwaiter().GetResult();
            return;
        }

        VelopackApp.Build()
            .SetAppUserModelId("KantaiCommsRoom.KantaiCommsRoom")
            .Run();

        // InitializeComponent loads the App.xaml resources before Run raises OnStartup.
        // ApplyApplicationFont later looks up KcrFontFamilyBase among them.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // When startup is suppressed, && short-circuits and the mutex is never requested, so more
        // than one instance can run. The refusal message appears before logging exists, so it is
        // never written to the log.
        if (!IsStartupSuppressed() && !TryAcquireSingleInstance())
        {
            System.Windows.MessageBox.Show(
                "艦隊通信部室 は既に起動しています。",
                "艦隊通信部室",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // The directories are created before the logger, because the Serilog file sink writes into
        // logDirectory.
        logDirectory = ResolveLogDirectory();
        crashLogDirectory = Path.Combine(logDirectory, "crash");
        Directory.CreateDirectory(logDirectory);
        Directory.CreateDirectory(crashLogDirectory);

        // With Day rolling, Serilog puts the date before the extension (kcr-yyyyMMdd.log). Past 50
        // MiB (52,428,800 bytes) it opens a numbered follow-on file. A null retained count keeps
        // every file.
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(logDirectory, "kcr-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 50 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: null)
            .CreateLogger();

        // The handlers are attached after the logger is built, so their Serilog calls reach the
        // file.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        ApplicationRegistrationService.ConfigureForCurrentProcess();
        ApplyApplicationFont();
        ConfigureToolTipDefaults();
        // Blocks the UI thread on LoadAsync so the saved font scale is applied before the first
        // window appears.
        ApplyPersistedFontScale();
        Serilog.Log.Information("{ApplicationName} 起動", "艦隊通信部室");

        base.OnStartup(e);
    }

    private static bool IsStartupSuppressed()
    {
        return string.Equals(
            Environment.GetEnvironmentVariable("KCR_DISABLE_WEBVIEW_STARTUP"),
            "1",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// 多重起動を抑止します。名前付きミューテックスで既存プロセスの有無を確認します。
    /// </summary>
    private static bool TryAcquireSingleInstance()
    {
        try
        {
            var mutex = new Mutex(false, "KantaiCommsRoom.SingleInstance");
            bool acquired;
            try
            {
                // Waits up to two seconds, which gives a closing earlier instance time to release
                // the mutex.
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // 前回の所有プロセスが終了せず残したミューテックス。所有権を引き継ぐため
                // 起動を塞がない。
                acquired = true;
            }

            if (acquired)
            {
                // プロセス終了までミューテックスを保持し続ける
                singleInstanceMutex = mutex;
                return true;
            }

            // 既存プロセスが所有中
            mutex.Dispose();
            return false;
        }
        catch
        {
            // ミューテックス自体を作れない理由は多重起動権ではないので起動を塞がない
            return true;
        }
    }

    private static void ApplyApplicationFont()
    {
        try
        {
            // Prefers the font resource from App.xaml and otherwise uses the Noto Sans JP font
            // embedded under Resources/Fonts in this assembly.
            FontFamily appFont = System.Windows.Application.Current.TryFindResource("KcrFontFamilyBase") as FontFamily
                ?? new FontFamily(
                    new Uri("pack://application:,,,/"),
                    "./Resources/Fonts/#Noto Sans JP");

            // WPF lets metadata be overridden only once per type. A second call would throw, and
            // the exception would be caught and logged below.
            TextElement.FontFamilyProperty.OverrideMetadata(
                typeof(TextElement),
                new FrameworkPropertyMetadata(appFont));
            TextBlock.FontFamilyProperty.OverrideMetadata(
                typeof(TextBlock),
                new FrameworkPropertyMetadata(appFont));
            // The overrides above do not change Window's own FontFamily default. This Loaded class
            // handler sets it on each window unless the window has a local value from XAML or
            // code, so explicit choices win.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) =>
                {
                    if (sender is Window window &&
                        window.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue)
                    {
                        window.FontFamily = appFont;
                    }
                }));
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "アプリフォントの適用に失敗");
        }
    }

    private static void ApplyPersistedFontScale()
    {
        try
        {
            var settings = new AppSettingsStore().LoadAsync().GetAwaiter().GetResult();
            FontScaleService.Initialize(settings.FontScale);
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "フォント拡大率の初期適用に失敗");
        }
    }

    private static void ConfigureToolTipDefaults()
    {
        try
        {
            // Values are in milliseconds: tooltips appear after 220 ms, move between neighbouring
            // elements with no delay, and stay visible for 20 s.
            ToolTipService.InitialShowDelayProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(220));
            ToolTipService.BetweenShowDelayProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(0));
            ToolTipService.ShowDurationProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(20000));
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "ToolTip 既定値の適用に失敗");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Serilog.Log.Information("{ApplicationName} 終了", "艦隊通信部室");
        Serilog.Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Handled = true keeps the app running after a UI-thread exception, so the crash file records
    /// is_terminating as false.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Serilog.Log.Error(e.Exception, "未処理の UI 例外");
        WriteCrashLog("dispatcher", e.Exception, isTerminating: false);
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception. In that case exception is null, and the raw
        // object is passed so its type and text still reach the crash file.
        var exception = e.ExceptionObject as Exception;
        Serilog.Log.Error(exception, "未処理のドメイン例外");
        WriteCrashLog("domain", exception, e.ExceptionObject, e.IsTerminating);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Serilog.Log.Error(e.Exception, "未観測の Task 例外");
        WriteCrashLog("task", e.Exception, isTerminating: false);
        // Marking the exception observed keeps it from escalating further.
        e.SetObserved();
    }

    private static void OnProcessExit(object? sender, EventArgs e)
    {
        Serilog.Log.Information("ProcessExit");
        Serilog.Log.CloseAndFlush();
    }

    private static string ResolveLogDirectory()
    {
        try
        {
            // If the shared runtime path throws, logs go to
            // LocalApplicationData\KantaiCommsRoom\logs instead.
            return AppRuntimePaths.LogDirectory;
        }
        catch
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KantaiCommsRoom",
                "logs");
        }
    }

    private static void WriteCrashLog(
        string category,
        Exception? exception,
        object? exceptionObject = null,
        bool isTerminating = true)
    {
        try
        {
            // Null when the fault happens before OnStartup has set the directories.
            var directory = crashLogDirectory
                ?? Path.Combine(ResolveLogDirectory(), "crash");
            Directory.CreateDirectory(directory);

            var timestamp = DateTimeOffset.Now;
            // The name combines a millisecond timestamp and the category, giving
            // crash-yyyyMMdd-HHmmss-fff-task.log for a task fault.
            var path = Path.Combine(
                directory,
                $"crash-{timestamp:yyyyMMdd-HHmmss-fff}-{category}.log");
            // The type line prefers the raw exception object's type, then the Exception's. The
            // body prefers Exception.ToString, then the raw object's text.
            var content =
                $"timestamp: {timestamp:O}{Environment.NewLine}" +
                $"process_id: {Environment.ProcessId}{Environment.NewLine}" +
                $"category: {category}{Environment.NewLine}" +
                $"is_terminating: {isTerminating}{Environment.NewLine}" +
                $"base_directory: {AppContext.BaseDirectory}{Environment.NewLine}" +
                $"exception_object_type: {exceptionObject?.GetType().FullName ?? exception?.GetType().FullName ?? "(null)"}{Environment.NewLine}" +
                $"{Environment.NewLine}{exception?.ToString() ?? exceptionObject?.ToString() ?? "(no exception details)"}{Environment.NewLine}";

            File.WriteAllText(path, content);

            // Only a terminating fault flushes the log here, because the process is about to end.
            if (isTerminating)
            {
                Serilog.Log.CloseAndFlush();
            }
        }
        catch
        {
            // 既にクラッシュ処理中なので、クラッシュログの失敗はこれ以上処理しない。
        }
    }
}

/// <summary>
/// 戦闘結果で大破艦が出た場合に撤退勧告を再生するかを判定する。
/// 戦闘完了の応答で大破艦がいて、直近の戦闘（または到達マス）がボスでない場合に限る。演習は対象外。
/// </summary>
internal static class BattleResultRetreatAdvisory
{
    /// <summary>
    /// Returns true only when all of these hold: the response is a finished battle stage, the route
    /// is not under api_req_practice/ (exercises), at least one ship is heavily damaged, and the
    /// voyage is known to be at a non-boss battle.
    /// </summary>
    public static bool ShouldPlay(
        ResponseClassification classification,
        IReadOnlyList<string> heavilyDamagedShips,
        VoyageRecord? activeVoyage)
    {
        if (classification.Kind != KancolleResponseKind.BattleStageFinished
            || classification.RouteName.StartsWith("api_req_practice/", StringComparison.Ordinal)
            || heavilyDamagedShips.Count == 0)
        {
            return false;
        }
        return IsKnownNonBossBattle(activeVoyage);
    }

    /// <summary>
    /// The last battle's boss flag decides. If there are no battles, the last node's flag decides.
    /// With no voyage or no nodes the result is false, so an unknown position never plays the
    /// advisory.
    /// </summary>
    private static bool IsKnownNonBossBattle(VoyageRecord? activeVoyage)
    {
        if (activeVoyage is null)
        {
            return false;
        }

        var lastBattle = activeVoyage.Battles.LastOrDefault();
        if (lastBattle is not null)
        {
            return !lastBattle.IsBoss;
        }

        var lastNode = activeVoyage.Nodes.LastOrDefault();
        return lastNode is not null && !lastNode.IsBoss;
    }
}
