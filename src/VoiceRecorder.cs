using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GarviRia.Operator.UI;

/// <summary>
/// Captures microphone input to a 16-bit WAV file via NAudio WASAPI.
/// Gain is applied at PCM write.
/// </summary>
internal sealed class VoiceRecorder : IDisposable
{
    /// <summary>
    /// Samples are doubled before clamping, so any input above half scale clips to full scale in
    /// the written file.
    /// </summary>
    private const float EncodeGain = 2.0f;

    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private MMDevice? _device;
    private string? _path;
    private DateTime _startedUtc;
    private bool _recording;
    private long _bytesWritten;
    private float _peak;
    private WaveFormat? _writeFormat;
    /// <summary>
    /// The capture thread writes under it, so Stop and Cancel on the UI thread never close the
    /// writer in the middle of a buffer.
    /// </summary>
    private readonly object _writeGate = new();

    public bool IsRecording => _recording;
    public TimeSpan Elapsed => _recording ? DateTime.UtcNow - _startedUtc : TimeSpan.Zero;
    public float PeakLevel => _peak;

    public void Start()
    {
        if (_recording) return;

        var dir = Path.Combine(Path.GetTempPath(), "GarviRia", "voice");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, $"voice_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.wav");
        _peak = 0f;
        _bytesWritten = 0;

        _device = ResolveCaptureDevice();
        _capture = new WasapiCapture(_device)
        {
            ShareMode = AudioClientShareMode.Shared,
        };

        var src = _capture.WaveFormat;
        // The file is always 16-bit at the device's own rate and channel count, whatever the
        // capture encoding is.
        _writeFormat = new WaveFormat(src.SampleRate, 16, src.Channels);
        _writer = new WaveFileWriter(_path, _writeFormat);

        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;

        _startedUtc = DateTime.UtcNow;
        _recording = true;
        _capture.StartRecording();
    }

    /// <summary>
    /// Tries the communications default first, then the console default, then the first active
    /// capture device. It throws only when none exist.
    /// </summary>
    private static MMDevice ResolveCaptureDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        try
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        catch
        {
            // fall through
        }

        try
        {
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        }
        catch
        {
            // fall through
        }

        foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            return d;

        throw new InvalidOperationException("No active microphone found");
    }

    public string? Stop(TimeSpan minDuration)
    {
        if (!_recording) return null;
        _recording = false;

        try { _capture?.StopRecording(); } catch { }
        // Gives the capture thread a short window to deliver its last buffers before the writer is
        // closed under it.
        try { Thread.Sleep(80); } catch { }

        FlushWriter();
        var path = _path;
        _path = null;

        DisposeDevices();

        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        var elapsed = DateTime.UtcNow - _startedUtc;
        // Example: 48 kHz mono 16-bit is 96000 bytes per second, so at least 4800 bytes are
        // required. Without a write format, 32000 / 20 gives 1600.
        var minBytes = (_writeFormat?.AverageBytesPerSecond ?? 32000) / 20; // ~50 ms of audio
        if (elapsed < minDuration || _bytesWritten < minBytes)
        {
            try { File.Delete(path); } catch { }
            return null;
        }

        return path;
    }

    public void Cancel()
    {
        // Also runs when a stop is already under way but the path has not been cleared, so a
        // partial file is still deleted.
        if (!_recording && _path is null) return;
        _recording = false;

        try { _capture?.StopRecording(); } catch { }
        FlushWriter();
        var path = _path;
        _path = null;
        DisposeDevices();
        if (!string.IsNullOrEmpty(path))
        {
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Runs on the capture thread. Any exception is swallowed so that one bad buffer does not end
    /// the session. Buffers still arriving after Stop cleared _recording are written while the
    /// writer is open, so the tail of the speech is kept.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_writeGate)
        {
            if (_writer is null || _capture is null || e.BytesRecorded <= 0) return;

            try
            {
                var capFmt = _capture.WaveFormat;

                if (capFmt.Encoding == WaveFormatEncoding.IeeeFloat)
                    WriteFloatAsPcm16(e.Buffer, e.BytesRecorded, capFmt.Channels);
                else if (capFmt.BitsPerSample == 16 && capFmt.Encoding == WaveFormatEncoding.Pcm)
                    WritePcm16Gained(e.Buffer, e.BytesRecorded);
                else if (capFmt.BitsPerSample == 32 && capFmt.Encoding == WaveFormatEncoding.Pcm)
                    WritePcm32AsPcm16(e.Buffer, e.BytesRecorded);
                else
                {
                    // Formats that are not recognised are written raw, so their bytes may not match
                    // the 16-bit header.
                    _writer.Write(e.Buffer, 0, e.BytesRecorded);
                    _bytesWritten += e.BytesRecorded;
                }
            }
            catch
            {
                // keep recording
            }
        }
    }

    private void WriteFloatAsPcm16(byte[] buffer, int bytesRecorded, int channels)
    {
        var sampleCount = bytesRecorded / 4;
        // The write format always keeps the capture channel count, so samples are converted one
        // to one.

        var outBytes = new byte[sampleCount * 2];
        for (var i = 0; i < sampleCount; i++)
        {
            var f = BitConverter.ToSingle(buffer, i * 4);
            var a = MathF.Abs(f);
            if (a > _peak) _peak = a;

            var s = ToPcm16(f * EncodeGain);
            outBytes[i * 2] = (byte)(s & 0xFF);
            outBytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        _writer!.Write(outBytes, 0, outBytes.Length);
        _bytesWritten += outBytes.Length;
    }

    private void WritePcm32AsPcm16(byte[] buffer, int bytesRecorded)
    {
        var sampleCount = bytesRecorded / 4;
        var outBytes = new byte[sampleCount * 2];
        for (var i = 0; i < sampleCount; i++)
        {
            var v = BitConverter.ToInt32(buffer, i * 4);
            // Only the top 16 bits of each 32-bit sample are kept, and the peak is measured before
            // gain.
            var f = (v >> 16) / 32767f;
            var a = MathF.Abs(f);
            if (a > _peak) _peak = a;

            var s = ToPcm16(f * EncodeGain);
            outBytes[i * 2] = (byte)(s & 0xFF);
            outBytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        _writer!.Write(outBytes, 0, outBytes.Length);
        _bytesWritten += outBytes.Length;
    }

    private void WritePcm16Gained(byte[] buffer, int bytesRecorded)
    {
        // Apply gain on 16-bit input so quiet mics still encode loud enough for STT.
        var output = new byte[bytesRecorded];
        // A trailing odd byte is not converted, but it is still written as zero, because the full
        // byte count goes to the writer.
        for (var i = 0; i + 1 < bytesRecorded; i += 2)
        {
            var pcm = (short)(buffer[i] | (buffer[i + 1] << 8));
            var f = pcm / 32767f;
            var a = MathF.Abs(f);
            if (a > _peak) _peak = a;

            var amp = ToPcm16(f * EncodeGain);
            output[i] = (byte)(amp & 0xFF);
            output[i + 1] = (byte)((amp >> 8) & 0xFF);
        }

        _writer!.Write(output, 0, bytesRecorded);
        _bytesWritten += bytesRecorded;
    }

    private static short ToPcm16(float sample)
    {
        var clamped = Math.Clamp(sample, -1f, 1f);
        // Example: 0.6 with gain gives 1.2, which clamps to 1.0 and is written as 32767.
        return (short)(clamped * 32767f);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A device that failed mid-recording ends it: IsRecording turns false, and Stop hands back
        // no file for the cut-off recording (Cancel or Dispose deletes it).
        if (e.Exception != null) _recording = false;
        FlushWriter();
    }

    /// <summary>
    /// Can be called from both the stop path and the RecordingStopped event. After the first call
    /// the writer is null, so later calls do nothing.
    /// </summary>
    private void FlushWriter()
    {
        lock (_writeGate)
        {
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
                // ignore
            }

            _writer = null;
        }
    }

    private void DisposeDevices()
    {
        if (_capture is not null)
        {
            try
            {
                _capture.DataAvailable -= OnDataAvailable;
                _capture.RecordingStopped -= OnRecordingStopped;
                _capture.Dispose();
            }
            catch
            {
                // ignore
            }

            _capture = null;
        }

        try { _device?.Dispose(); } catch { }
        _device = null;

        FlushWriter();
    }

    public void Dispose() => Cancel();
}
