using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CrossScreen.Capture;
using CrossScreen.Core;
using CrossScreen.Encoder;
using CrossScreen.Transport.Control;
using CrossScreen.Transport.Media;

namespace CrossScreen.App;

/// <summary>
/// Streaming on the client's StartStream: capture of the chosen monitor, H.264 on the capture's
/// D3D11 device, RTP to the session's address; RTCP feedback into keyframes and the bitrate; and
/// the remote input of a granted session.
/// </summary>
public partial class MainWindow
{
    private readonly RemoteInputInjector _injector = new();
    private readonly DispatcherTimer _metricsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private WgcScreenCapture? _capture;
    private MediaFoundationH264Encoder? _encoder;
    private RtpH264UdpSender? _sender;
    private string? _streamingSessionId;

    private void JoinStreaming()
    {
        _controlServer.StartStreamRequestedByClient += (session, requestControl) => OnUi(() => OnStartStreamRequested(session, requestControl));
        _controlServer.KeyframeRequestedByControl += () => _encoder?.RequestKeyframe();
        _controlServer.RemoteControlEventReceived += (_, ev) => _injector.Inject(ev);
        _metricsTimer.Tick += (_, _) => ShowMetrics();

        SetText(StreamStateText, () => AppLocalization.Get("StreamIdle"));
        var encoders = MediaFoundationH264Encoder.EnumerateAvailableEncoders();
        SetText(EncodersText, () => AppLocalization.Format("EncodersFormat", encoders.Count == 0
            ? AppLocalization.Get("EncodersNone")
            : string.Join(", ", encoders.Select(e => e.FriendlyName + (e.IsHardware ? AppLocalization.Get("HardwareSuffix") : "")))));
    }

    /// <summary>With requestControl the client also asks for control, as a REQUEST_CONTROL does.</summary>
    private async void OnStartStreamRequested(AuthenticatedSessionInfo session, bool requestControl)
    {
        try
        {
            await StartStreamingAsync(session);
        }
        catch (Exception ex)
        {
            await StopStreamingAsync();
            ShowStatus("StreamErrorFormat", ex.Message);
        }

        if (requestControl) AskRemoteControl(session);
    }

    private async Task StartStreamingAsync(AuthenticatedSessionInfo session)
    {
        await StopStreamingAsync(sendStop: false);
        if (SelectedMonitor is not { } monitor) return;

        _streamingSessionId = session.SessionId;
        var capture = _capture = new WgcScreenCapture { EnableLocalPreview = PreviewCheck.IsChecked == true };
        capture.CaptureStopped += reason => OnUi(async () =>
        {
            ShowStatus("CaptureStoppedFormat", reason);
            await StopStreamingAsync();
        });
        capture.PreviewFrameArrived += frame => OnUi(() => ShowPreview(frame));
        await capture.StartAsync(monitor);

        var config = new H264EncoderConfig(CrossScreenDefaults.TargetWidth, CrossScreenDefaults.TargetHeight, CrossScreenDefaults.TargetFps,
            CrossScreenDefaults.InitialBitrateBps, GopSizeFrames: CrossScreenDefaults.TargetFps * 2, LowLatency: true, AllowSoftwareFallback: true);
        var encoder = _encoder = new MediaFoundationH264Encoder();
        encoder.EncoderError += message => OnUi(() => ShowStatus("EncoderErrorFormat", message));
        await encoder.InitializeAsync(config, capture.D3D11Device!);

        var bitrate = new AdaptiveBitrateController(CrossScreenDefaults.InitialBitrateBps, CrossScreenDefaults.MinBitrateBps, CrossScreenDefaults.MaxBitrateBps);
        var sender = _sender = new RtpH264UdpSender();
        sender.KeyframeRequested += () =>
        {
            encoder.RequestKeyframe();
            UpdateBitrate(encoder, bitrate.OnPliReceived());
        };
        sender.ReceiverReportReceived += report => UpdateBitrate(encoder, bitrate.OnReceiverReport(report.FractionLost));
        sender.Start(session.RemoteEndPoint.Address, CrossScreenDefaults.MediaRtpUdpPort, CrossScreenDefaults.FeedbackRtcpUdpPort);

        // The receiver binds its RTP port on StartStream, so frames reach the encoder only after it.
        await _controlServer.SendStreamConfigAndStartAsync(config.Width, config.Height, config.TargetFps, config.ClampedBitrateBps,
            sender.Ssrc, CrossScreenDefaults.MediaRtpUdpPort, CrossScreenDefaults.FeedbackRtcpUdpPort);
        encoder.AccessUnitEncoded += sender.SendAccessUnit;
        capture.GpuFrameArrived += (texture, metadata) => encoder.TryEnqueueBgraFrame(texture, metadata.SystemRelativeTime.Ticks);
        StopButton.IsEnabled = true;
        SetText(StreamStateText, () => AppLocalization.Format("StreamingFormat", monitor.DisplayName, session.ClientDeviceName));
        _metricsTimer.Start();
    }

    private static void UpdateBitrate(MediaFoundationH264Encoder encoder, int? bitrateBps)
    {
        if (bitrateBps is { } value) encoder.TryUpdateBitrate(value);
    }

    /// <summary>Stops capture, encoder and sender; StopStream goes to the client when something was streaming and sendStop asks for it.</summary>
    private async Task StopStreamingAsync(bool sendStop = true)
    {
        _metricsTimer.Stop();
        var (capture, encoder, sender) = (_capture, _encoder, _sender);
        (_capture, _encoder, _sender, _streamingSessionId) = (null, null, null, null);
        StopButton.IsEnabled = false;
        PreviewImage.Source = null;
        SetText(StreamStateText, () => AppLocalization.Get("StreamIdle"));
        SetText(MetricsText, () => "");
        if (capture is null) return;

        await capture.DisposeAsync();
        if (encoder is not null) await encoder.DisposeAsync();
        if (sender is not null) await sender.DisposeAsync();
        if (sendStop) await _controlServer.SendStopStreamAsync();
    }

    private async void OnStopClick(object sender, RoutedEventArgs e) => await StopStreamingAsync();

    /// <summary>The stream stops with its session; StopStream is not sent, since another session may be active by now.</summary>
    private async void OnSessionDisconnected(AuthenticatedSessionInfo session, string reason)
    {
        ShowStatus("SessionDisconnectedFormat", session.ClientDeviceName, reason);
        if (session.SessionId == _streamingSessionId) await StopStreamingAsync(sendStop: false);
    }

    private void ShowMetrics()
    {
        if (_capture is null || _encoder is null || _sender is null) return;
        var capture = _capture.GetMetrics();
        var encoder = _encoder.GetMetrics();
        var sender = _sender.GetStats();
        SetText(MetricsText, () => AppLocalization.Format("MetricsFormat", capture.CaptureFps, capture.DroppedFrames, encoder.EncoderName,
            encoder.EncodeFps, encoder.AverageEncodeTimeMs, encoder.ActualBitrateBps / 1_000_000, sender.PacketsSent, sender.PliRequestsReceived));
    }

    private void OnPreviewClick(object sender, RoutedEventArgs e)
    {
        var enabled = PreviewCheck.IsChecked == true;
        if (_capture is not null) _capture.EnableLocalPreview = enabled;
        if (!enabled) PreviewImage.Source = null;
    }

    private void ShowPreview(PreviewFrameBgra32 frame)
    {
        if (PreviewCheck.IsChecked != true) return;
        PreviewImage.Source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels, frame.Stride);
    }
}
