/*
 * Fits the 1200x720 game surface into a WPF pane by injecting a page script into WebView2 and
 * pushing size and scale values into it. ApplyAsync first installs the script once per controller.
 * It then computes a GameFitResult from the pane size and calls the page's __kcrApplyGameFit. The
 * script keeps that config, watches the DOM and window resizes, and coalesces reflows into one per
 * animation frame. Each reflow sets CSS custom properties and classes on the root element, which
 * the embedded user style reads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using KantaiCommsRoom.Core.Layout;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace KantaiCommsRoom.Windows.Browser;

public sealed class GameFitController
{
    /// <summary>
    /// Must match the assembly's manifest resource name. A mismatch throws
    /// InvalidOperationException the first time InstallScript is read.
    /// </summary>
    private const string UserStyleResourceName = "KantaiCommsRoom.Windows.Browser.GameFitUserStyle.css";
    private readonly IWebView2 webView;
    private readonly FrameworkElement webViewElement;
    private readonly FrameworkElement pane;
    private readonly GameFitCalculator calculator;
    /// <summary>
    /// Set only after both install calls complete, so a failed install is retried on the next
    /// ApplyAsync.
    /// </summary>
    private bool scriptInstalled;
    /// <summary>
    /// The script is built on first use and shared by every controller. Lazy's default mode caches
    /// a factory exception and rethrows it on each later access.
    /// </summary>
    private static readonly Lazy<string> InstallScript = new(BuildInstallScript);

    private static string BuildInstallScript()
    {
        // JSON-serialising the CSS text turns it into a valid JavaScript string literal, with
        // quotes and newlines escaped, for the {{userStyle}} slot.
        var userStyle = JsonSerializer.Serialize(
            LoadEmbeddedResourceText(UserStyleResourceName),
            new JsonSerializerOptions());
        // In the $$ raw string only double-brace holes interpolate, so the script's single braces
        // stay literal. The version-11 guard makes a second run in the same window a no-op. When
        // the htmlWrap iframe matches, it wins over game_frame. Scale is
        // min(viewportWidth/gameWidth, viewportHeight/gameHeight) times manualScale, never below
        // 0.05. For example, a 1600x900 viewport gives min(1.333, 1.25) = 1.25, which renders
        // 1500x900.
        return
$$"""
(() => {
  if (window.__kcrGameFitVersion === 11) {
    return;
  }

  window.__kcrGameFitVersion = 11;
  const fitStyleId = 'kcr-game-fit-user-style';
  const fitStyleCss = {{userStyle}};

  const installFitUserStyle = () => {
    if (!document.documentElement) {
      window.requestAnimationFrame(installFitUserStyle);
      return;
    }

    let style = document.getElementById(fitStyleId);
    if (!style) {
      style = document.createElement('style');
      style.id = fitStyleId;
      style.type = 'text/css';
      (document.head || document.documentElement).appendChild(style);
    }

    if (style.textContent !== fitStyleCss) {
      style.textContent = fitStyleCss;
    }
  };

  window.__kcrGameFitConfig = {
    gameWidth: 1200,
    gameHeight: 720,
    manualScale: 1,
    hostPaneWidth: 0,
    hostPaneHeight: 0
  };
  window.__kcrGameFitPending = false;

  window.__kcrFindGameSurface = () => {
    const gameFrame = document.getElementById('game_frame');
    if (gameFrame && gameFrame.tagName && gameFrame.tagName.toLowerCase() === 'iframe') {
      return gameFrame;
    }

    return null;
  };

  window.__kcrFindHtmlWrapSurface = () => {
    const htmlWrap = document.getElementById('htmlWrap');
    if (htmlWrap && htmlWrap.tagName && htmlWrap.tagName.toLowerCase() === 'iframe') {
      return htmlWrap;
    }

    return null;
  };

  window.__kcrIsKanColleGameFrame = (gameFrame) => {
    const rawSource = String(gameFrame.getAttribute('src') || gameFrame.src || '').toLowerCase();
    let decodedSource = rawSource;
    try {
      decodedSource = decodeURIComponent(rawSource);
    } catch {
      decodedSource = rawSource;
    }

    const source = `${rawSource} ${decodedSource}`;
    return source.includes('kancolle-server.com') && source.includes('gadget_html5.xml');
  };

  window.__kcrIsKanColleHtmlWrap = (htmlWrap) => {
    const rawSource = String(htmlWrap.getAttribute('src') || htmlWrap.src || '').toLowerCase();
    let decodedSource = rawSource;
    try {
      decodedSource = decodeURIComponent(rawSource);
    } catch {
      decodedSource = rawSource;
    }

    const source = `${rawSource} ${decodedSource}`;
    return source.includes('kancolle-server.com') && source.includes('/kcs2/index.php');
  };

  window.__kcrScheduleGameFitReflow = () => {
    if (window.__kcrGameFitPending) {
      return;
    }

    window.__kcrGameFitPending = true;
    window.requestAnimationFrame(() => {
      window.__kcrGameFitPending = false;
      if (window.__kcrReflowGameFit) {
        window.__kcrReflowGameFit();
      }
    });
  };

  window.__kcrMutationTouchesGameSurface = (mutation) => {
    const isGameSurface = (node) => {
      if (!node || node.nodeType !== Node.ELEMENT_NODE) {
        return false;
      }

      if (node.id === 'game_frame' || node.id === 'htmlWrap') {
        return true;
      }

      return typeof node.querySelector === 'function' &&
        node.querySelector('#game_frame, #htmlWrap') !== null;
    };

    if (mutation.type === 'attributes') {
      return mutation.attributeName === 'src' && isGameSurface(mutation.target);
    }

    if (mutation.type !== 'childList') {
      return false;
    }

    return Array.from(mutation.addedNodes).some(isGameSurface) ||
      Array.from(mutation.removedNodes).some(isGameSurface);
  };

  window.__kcrInstallGameFitObserver = () => {
    if (window.__kcrGameFitObserver || !document.documentElement) {
      return;
    }

    window.__kcrGameFitObserver = new MutationObserver((mutations) => {
      const relevant = mutations.some(window.__kcrMutationTouchesGameSurface);
      if (relevant) {
        window.__kcrScheduleGameFitReflow();
      }
    });
    window.__kcrGameFitObserver.observe(document.documentElement, {
      childList: true,
      subtree: true,
      attributes: true,
      attributeFilter: ['src']
    });
  };

  window.__kcrApplyGameFit = (gameWidth, gameHeight, manualScale, hostPaneWidth, hostPaneHeight) => {
    window.__kcrGameFitConfig = {
      gameWidth: Number(gameWidth) || 1200,
      gameHeight: Number(gameHeight) || 720,
      manualScale: Number(manualScale) || 1,
      hostPaneWidth: Number(hostPaneWidth) || 0,
      hostPaneHeight: Number(hostPaneHeight) || 0
    };
    window.__kcrInstallGameFitObserver();
    return window.__kcrReflowGameFit();
  };

  window.__kcrCalculateGameFit = (config) => {
    const gameWidth = Number(config.gameWidth) || 1200;
    const gameHeight = Number(config.gameHeight) || 720;
    const manualScale = Number(config.manualScale) || 1;
    const viewportWidth = Math.max(
      1,
      document.documentElement.clientWidth || window.innerWidth || Number(config.hostPaneWidth) || gameWidth);
    const viewportHeight = Math.max(
      1,
      document.documentElement.clientHeight || window.innerHeight || Number(config.hostPaneHeight) || gameHeight);
    const fitScale = Math.min(viewportWidth / gameWidth, viewportHeight / gameHeight);
    const scale = Math.max(0.05, fitScale * manualScale);
    return {
      gameWidth,
      gameHeight,
      scale,
      renderedWidth: gameWidth * scale,
      renderedHeight: gameHeight * scale
    };
  };

  window.__kcrReflowGameFit = () => {
    installFitUserStyle();
    window.__kcrInstallGameFitObserver();

    const config = window.__kcrGameFitConfig || {};
    const surface = window.__kcrFindGameSurface();
    const htmlWrap = window.__kcrFindHtmlWrapSurface();
    if (htmlWrap && window.__kcrIsKanColleHtmlWrap(htmlWrap)) {
      document.documentElement.classList.add('kcr-dmm-frame-cleanup');
      const fit = window.__kcrCalculateGameFit(config);
      document.documentElement.style.setProperty('--kcr-game-width', `${fit.gameWidth}px`);
      document.documentElement.style.setProperty('--kcr-game-height', `${fit.gameHeight}px`);
      document.documentElement.style.setProperty('--kcr-fit-scale', String(fit.scale));
      document.documentElement.style.setProperty('--kcr-rendered-width', `${fit.renderedWidth}px`);
      document.documentElement.style.setProperty('--kcr-rendered-height', `${fit.renderedHeight}px`);
      htmlWrap.dataset.kcrFitSurface = 'htmlWrap';
      htmlWrap.dataset.kcrFitScale = String(fit.scale);
      return true;
    }

    document.documentElement.classList.remove('kcr-dmm-frame-cleanup');
    if (!surface || !window.__kcrIsKanColleGameFrame(surface)) {
      document.documentElement.classList.remove('kcr-game-fit');
      return false;
    }

    document.documentElement.classList.add('kcr-game-fit');
    const fit = window.__kcrCalculateGameFit(config);
    document.documentElement.style.setProperty('--kcr-game-width', `${fit.gameWidth}px`);
    document.documentElement.style.setProperty('--kcr-game-height', `${fit.gameHeight}px`);
    document.documentElement.style.setProperty('--kcr-fit-scale', String(fit.scale));
    document.documentElement.style.setProperty('--kcr-rendered-width', `${fit.renderedWidth}px`);
    document.documentElement.style.setProperty('--kcr-rendered-height', `${fit.renderedHeight}px`);
    surface.dataset.kcrFitScale = String(fit.scale);
    return true;
  };

  installFitUserStyle();
  window.__kcrInstallGameFitObserver();
  window.__kcrScheduleGameFitReflow();

  window.addEventListener('resize', () => {
    window.__kcrScheduleGameFitReflow();
  }, { passive: true });
})();
""";
    }

    /// <summary>
    /// Reads the whole resource as text, with StreamReader defaulting to UTF-8.
    /// </summary>
    private static string LoadEmbeddedResourceText(string resourceName)
    {
        using var stream = typeof(GameFitController).Assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException(
                               "Embedded resource was not found: " + resourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Limited to 0.5–2.0 by SetManualScale.
    /// </summary>
    public double ManualScale { get; private set; } = 1.0;
    /// <summary>
    /// When false, the calculation uses 1.0 in place of ManualScale.
    /// </summary>
    public bool FitToPane { get; private set; } = true;

    public GameFitController(IWebView2 webView, FrameworkElement pane, GameFitCalculator? calculator = null)
    {
        this.webView = webView;
        // The FrameworkElement cast gives access to ActualWidth and ActualHeight for the size
        // fallback.
        webViewElement = webView as FrameworkElement
            ?? throw new ArgumentException("The WebView2 control must be a FrameworkElement.", nameof(webView));
        this.pane = pane;
        this.calculator = calculator ?? new GameFitCalculator();
    }

    public GameFitResult ComputeCurrent()
    {
        // A pane that has not been laid out yet reports 0. In that case the WebView's own size is
        // used.
        var width = pane.ActualWidth > 0 ? pane.ActualWidth : webViewElement.ActualWidth;
        var height = pane.ActualHeight > 0 ? pane.ActualHeight : webViewElement.ActualHeight;
        return calculator.Calculate(width, height, FitToPane ? ManualScale : 1.0, 1200.0, 720.0);
    }

    public void SetManualScale(double manualScale)
    {
        // Out-of-range input is clamped, not rejected: 3.0 becomes 2.0 and 0.2 becomes 0.5.
        ManualScale = Math.Clamp(manualScale, 0.5, 2.0);
    }

    public void ResetManualScale()
    {
        ManualScale = 1.0;
        FitToPane = true;
    }

    public async Task ApplyAsync()
    {
        // Does nothing until CoreWebView2 has been initialised.
        if (webView.CoreWebView2 is not { } coreWebView)
        {
            return;
        }

        // Installation comes first so that __kcrApplyGameFit exists. The && guard in the call
        // still tolerates pages where it is absent.
        await EnsureScriptInstalledAsync();
        var width = pane.ActualWidth > 0 ? pane.ActualWidth : webViewElement.ActualWidth;
        var height = pane.ActualHeight > 0 ? pane.ActualHeight : webViewElement.ActualHeight;
        var result = calculator.Calculate(width, height, FitToPane ? ManualScale : 1.0, 1200.0, 720.0);
        // Invariant formatting keeps '.' as the decimal mark. A culture that writes 1,25 would
        // split one argument into two in the JavaScript call.
        var script = FormattableString.Invariant(
            $"window.__kcrApplyGameFit &&\nwindow.__kcrApplyGameFit({result.GameWidth}, {result.GameHeight}, {result.ManualScale}, {result.PaneWidth}, {result.PaneHeight});");
        await coreWebView.ExecuteScriptAsync(script);
    }

    private async Task EnsureScriptInstalledAsync()
    {
        if (scriptInstalled || webView.CoreWebView2 is not { } coreWebView)
        {
            return;
        }

        // Registering for document creation covers later navigations, and the immediate
        // ExecuteScriptAsync covers the page already loaded. The version guard makes running in
        // both places harmless.
        await coreWebView.AddScriptToExecuteOnDocumentCreatedAsync(InstallScript.Value);
        await coreWebView.ExecuteScriptAsync(InstallScript.Value);
        scriptInstalled = true;
    }
}
