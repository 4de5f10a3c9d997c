/*
 * Shows one browser-choice prompt at a time and queues any that arrive while one is open. Present
 * records the URL, candidates and callback, then builds a PromptWindow on the WPF dispatcher and
 * tries to bring it to the foreground. The window's selection and dismissal events route back into
 * Choose or Dismiss. Both reset the shared state through CleanUp, which closes the window, and
 * then ProcessQueue presents the oldest pending prompt, so queued prompts run in arrival order.
 * When BROWSER_CHOOSER_TEST_MODE is "1", the state is recorded but no window is created.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using BrowserChooser.Models;
using BrowserChooser.Services;

namespace BrowserChooser.Views;

public class PromptWindowController : IPromptController
{
    // Win32 P/Invoke for focus attempts
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    private const int SW_SHOW = 5;
    private PromptWindow? _window;
    private Action<BrowserTarget>? _onSelect;
    /// <summary>
    /// Prompts requested while one is showing wait here. Each entry keeps every Present argument so
    /// it can be replayed unchanged later.
    /// </summary>
    private readonly List<PendingPrompt> _queue = new();

    public bool IsPresented { get; private set; }
    public Uri? CurrentUrl { get; private set; }
    public List<BrowserTarget> Candidates { get; private set; } = new();

    private record PendingPrompt(
        Uri Url,
        List<BrowserTarget> Candidates,
        string Title,
        PromptStyle Style,
        bool ShowBrowserNames,
        bool ShowURL,
        int IconSize,
        PromptStyleSettings StyleSettings,
        Action<BrowserTarget> OnSelect);

    public void Present(
        Uri url,
        List<BrowserTarget> candidates,
        string title,
        PromptStyle style,
        bool showBrowserNames,
        bool showURL,
        int iconSize,
        PromptStyleSettings styleSettings,
        Action<BrowserTarget> onSelect)
    {
        // Check if we're in test mode
        var testMode = Environment.GetEnvironmentVariable("BROWSER_CHOOSER_TEST_MODE") == "1";

        // Queue if already presented
        if (IsPresented)
        {
            // Returning here, before CurrentUrl and Candidates are assigned, keeps the visible
            // prompt's state from being overwritten by the queued one.
            _queue.Add(new PendingPrompt(url, candidates, title, style, showBrowserNames, showURL, iconSize, styleSettings, onSelect));
            return;
        }

        CurrentUrl = url;
        Candidates = candidates;
        _onSelect = onSelect;
        // IsPresented is set even in test mode, so later Present calls still queue and Choose or
        // Dismiss still drive the queue without any window.
        IsPresented = true;

        // Skip UI in test mode (prevents thread exceptions during testing)
        if (testMode)
        {
            return;
        }

        // With no Application there is no dispatcher, so no window is built, yet IsPresented stays
        // true until Choose or Dismiss is called.
        var dispatcher = Application.Current?.Dispatcher;
        dispatcher?.Invoke(() =>
        {
            _window = new PromptWindow(url, candidates, title, style, showBrowserNames, showURL, iconSize, styleSettings);
            _window.BrowserSelected += OnBrowserSelected;
            _window.PromptDismissed += OnPromptDismissed;
            
            // Temporarily set Topmost to ensure it comes to front
            _window.Topmost = true;
            _window.Show();
            _window.Activate();
            _window.Focus();
            
            // Try Win32 approach: get the foreground window's thread and attach
            // so that the foreground change is allowed
            try
            {
                var hwnd = new WindowInteropHelper(_window).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    // Get foreground window and its thread
                    var foreground = GetForegroundWindow();
                    // This is the thread that owns the current foreground window; the process ID
                    // output is discarded.
                    uint foregroundThread = GetWindowThreadProcessId(foreground, out uint _);
                    uint currentThread = GetCurrentThreadId();
                    
                    bool attached = false;
                    // A thread is never attached to itself; attaching happens only when another
                    // thread owns the foreground.
                    if (foregroundThread != currentThread)
                    {
                        // Attach threads to allow focus changes
                        attached = AttachThreadInput(currentThread, foregroundThread, true);
                    }
                    
                    ShowWindow(hwnd, SW_SHOW);
                    SetForegroundWindow(hwnd);
                    
                    // Detaching happens only when the earlier attach succeeded, pairing each
                    // attach with exactly one detach.
                    if (attached)
                    {
                        AttachThreadInput(currentThread, foregroundThread, false);
                    }
                }
            }
            catch
            {
                // Ignore if we can't use Win32 API
            }
        });
    }

    public void Choose(BrowserTarget browser)
    {
        // The callback runs before CleanUp, so IsPresented is still true during it. A Present call
        // made from inside the callback is therefore queued rather than shown.
        _onSelect?.Invoke(browser);
        CleanUp();
        // ProcessQueue runs after CleanUp has cleared IsPresented, so Present shows the next
        // prompt instead of queuing it again.
        ProcessQueue();
    }

    public void Dismiss()
    {
        CleanUp();
        ProcessQueue();
    }

    private void CleanUp()
    {
        IsPresented = false;
        Candidates = new List<BrowserTarget>();
        _onSelect = null;
        CurrentUrl = null;
        
        // The handlers are unhooked before Close so that no event from the closing window reaches
        // Choose or Dismiss again.
        if (_window != null)
        {
            var dispatcher = Application.Current?.Dispatcher;
            dispatcher?.Invoke(() =>
            {
                try
                {
                    // Unhook event handlers
                    _window.BrowserSelected -= OnBrowserSelected;
                    _window.PromptDismissed -= OnPromptDismissed;
                    
                    // Close window
                    _window.Close();
                    _window = null;
                }
                catch (Exception)
                {
                    // Clear reference anyway
                    _window = null;
                }
            });
        }

        // Clearing the reference here also covers the case where no dispatcher ran the lambda
        // above.
        _window = null;
    }

    private void ProcessQueue()
    {
        if (_queue.Count == 0) return;
        var pending = _queue[0];
        // The entry is removed before Present runs, so it cannot be picked up twice.
        _queue.RemoveAt(0);
        Present(pending.Url, pending.Candidates, pending.Title, pending.Style, pending.ShowBrowserNames, pending.ShowURL, pending.IconSize, pending.StyleSettings, pending.OnSelect);
    }

    private void OnBrowserSelected(BrowserTarget browser)
    {
        // Window events take the same path as external callers, so the callback, cleanup and queue
        // handling stay in one place.
        Choose(browser);
    }

    private void OnPromptDismissed()
    {
        Dismiss();
    }
}
