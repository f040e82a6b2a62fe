using System;
using System.Threading;
using System.Windows;

namespace CrossScreen.App;

/// <summary>Application entry point.</summary>
public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current session, so each logged-on user may run
    /// one copy.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\LionCrossScreen_SingleInstance_Mutex_v1";
    private const string ActivateEventName = @"Local\LionCrossScreen_ActivateEvent_v1";
    private Mutex? _instanceMutex;
    private EventWaitHandle? _activateEvent;
    private ManualResetEventSlim? _shutdownSignal;
    private Thread? _activationListenerThread;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single-instance guard.
        _instanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isFirstInstance);
        // Opened by name in both copies; AutoReset lets one Set wake the listener exactly once per
        // second launch.
        _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);

        // Second copy: hand off to the first and exit before any window is created.
        if (!isFirstInstance)
        {
            // A second instance is running.
            // Signal the first instance to restore itself, then exit quietly.
            try { _activateEvent.Set(); } catch { }
            
            _activateEvent.Dispose();
            _instanceMutex.Dispose();
            
            // Shutdown only queues the exit; without a StartupUri WPF creates no MainWindow.
            StartupUri = null;
            Shutdown(0);
            return;
        }

        // First instance:
        // Listen for activation signals from subsequent instances
        _shutdownSignal = new ManualResetEventSlim(false);
        // Background thread, so a missed shutdown signal never keeps the process alive.
        _activationListenerThread = new Thread(ListenForSecondInstanceActivation)
        {
            IsBackground = true,
            Name = "SingleInstanceActivationListener"
        };
        _activationListenerThread.Start();

        base.OnStartup(e);
    }

    private void ListenForSecondInstanceActivation()
    {
        var waitHandles = new WaitHandle[] 
        { 
            _activateEvent!, 
            _shutdownSignal!.WaitHandle 
        };

        while (true)
        {
            int signalIdx = WaitHandle.WaitAny(waitHandles);
            // Index 0 is the activate event; any other index is the shutdown signal.
            if (signalIdx != 0) // Shutdown signaled
                break;

            // Second instance has signaled us
            try
            {
                // The listener runs off the UI thread, so window access must go through the
                // dispatcher. If the dispatcher has already shut down, the loop ends.
                Dispatcher.Invoke(() =>
                {
                    if (MainWindow is MainWindow main)
                    {
                        main.RestoreFromTray();
                    }
                });
            }
            catch
            {
                break;
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cleanly shut down the IPC listener thread
        try
        {
            _shutdownSignal?.Set();
        }
        catch { }

        try
        {
            // Bounded wait so exit cannot hang on a stuck restore call.
            _activationListenerThread?.Join(500);
        }
        catch { }

        // Cleanup event handles
        try
        {
            _activateEvent?.Dispose();
        }
        catch { }

        try
        {
            _shutdownSignal?.Dispose();
        }
        catch { }

        // Release single-instance mutex
        try
        {
            // Only the first instance reaches here holding the mutex. ReleaseMutex throws if
            // called off the owning thread, and the catch then skips Dispose.
            _instanceMutex?.ReleaseMutex();
            _instanceMutex?.Dispose();
        }
        catch { }
        
        base.OnExit(e);
    }
}
