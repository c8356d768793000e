using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FFmpeg.AutoGen;
using GarviRia.Operator.Core;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using static FFmpeg.AutoGen.ffmpeg;

namespace GarviRia.Operator.Video;

/// <summary>
/// Software player on FFmpeg's libraries, for the files MediaElement cannot open. One worker thread
/// reads the file: sound is decoded at once into an NAudio buffer (float stereo, gain through a
/// VolumeSampleProvider), video packets wait in a queue and each frame is decoded, converted to BGRA
/// and handed to the UI thread when the clock reaches its timestamp. The clock is the sound device's
/// play position, or a stopwatch when the file has no sound or no device opens. After a start or a
/// seek the device waits for the first sound of the new position, so picture and sound start together.
/// </summary>
public sealed unsafe class FFmpegMp4Playback : IDisposable
{
    private readonly object _gate = new();
    private readonly Dispatcher _dispatcher = null!;
    private readonly Action<BitmapSource> _onFrame = null!;
    private readonly Action _onEnded = null!;
    private readonly Thread? _thread;

    private AVFormatContext* _fmt;
    private AVCodecContext* _video;
    private AVCodecContext* _audio;
    private SwsContext* _sws;
    private SwrContext* _swr;
    private AVPacket* _pkt;
    private AVFrame* _vframe;
    private AVFrame* _aframe;
    private readonly int _videoIndex;
    private int _audioIndex = -1;
    private readonly double _videoTb;
    private double _audioTb;
    private int _audioRate;
    private readonly Queue<IntPtr> _videoPackets = new();

    private WaveOutEvent? _out;
    private BufferedWaveProvider? _audioBuf;
    private VolumeSampleProvider? _volume;
    private byte[] _audioBytes = [];
    private double _audioNext;

    private readonly System.Diagnostics.Stopwatch _sw = new();
    private double _clockBase;
    private double _seekTarget;
    private double _pendingPts;
    private bool _hasPending, _demuxEof, _drainSent, _playing, _ended, _showOne, _disposed;
    /// <summary>The sound device is held until sound for the new position is queued (see Step).</summary>
    private bool _audioWait;

    private byte[] _pixels = [];
    private WriteableBitmap? _bitmap;
    private int _uiBusy;

    /// <summary>
    /// The libraries (avcodec-*.dll and the rest) are looked up where the program looks for
    /// ffmpeg.exe: the install folder and its dll folder, then the same beside the executable.
    /// </summary>
    static FFmpegMp4Playback()
    {
        foreach (var dir in new[]
                 {
                     AppPaths.InstallDirectory, Path.Combine(AppPaths.InstallDirectory, "dll"),
                     AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "dll"),
                 })
        {
            try
            {
                if (Directory.Exists(dir) && Directory.EnumerateFiles(dir, "avcodec*.dll").Any())
                {
                    RootPath = dir;
                    return;
                }
            }
            catch { }
        }
    }

    /// <summary>Opens the file and its decoders; throws when the file or its video cannot be opened.</summary>
    public FFmpegMp4Playback(string path, Dispatcher dispatcher, Action<BitmapSource> onFrame, Action onEnded)
        : this(path)
    {
        _dispatcher = dispatcher;
        _onFrame = onFrame;
        _onEnded = onEnded;
        try { OpenAudio(); }
        catch { CloseAudio(); } // no sound: the video still plays, on the stopwatch
        _thread = new Thread(Run) { IsBackground = true, Name = "FFmpegMp4Playback" };
        _thread.Start();
    }

    /// <summary>Video only, no thread: what the poster capture needs.</summary>
    private FFmpegMp4Playback(string path)
    {
        try
        {
            AVFormatContext* fmt = null;
            Check(avformat_open_input(&fmt, path, null, null));
            _fmt = fmt;
            Check(avformat_find_stream_info(_fmt, null));
            AVCodec* codec = null;
            _videoIndex = Check(av_find_best_stream(_fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0));
            _video = OpenDecoder(_videoIndex, codec);
            var stream = _fmt->streams[_videoIndex];
            _videoTb = av_q2d(stream->time_base);
            VideoWidth = stream->codecpar->width;
            VideoHeight = stream->codecpar->height;
            Duration = TimeSpan.FromSeconds(_fmt->duration > 0
                ? _fmt->duration / (double)AV_TIME_BASE
                : Math.Max(0, stream->duration * _videoTb));
            _pkt = av_packet_alloc();
            _vframe = av_frame_alloc();
            _aframe = av_frame_alloc();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public int VideoWidth { get; }
    public int VideoHeight { get; }
    public TimeSpan Duration { get; }

    public TimeSpan Position
    {
        get
        {
            var s = Math.Max(0, Clock());
            return TimeSpan.FromSeconds(Duration > TimeSpan.Zero ? Math.Min(s, Duration.TotalSeconds) : s);
        }
    }

    /// <summary>Starts or resumes; after the end it starts over from the beginning.</summary>
    public void Play(float gain)
    {
        SetVolume(gain);
        lock (_gate)
        {
            if (_disposed || _playing) return;
            if (_ended) SeekCore(0);
            _playing = true;
            if (!_audioWait) _out?.Play();
            _sw.Start();
            Monitor.PulseAll(_gate);
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            _playing = false;
            _out?.Pause();
            _sw.Stop();
        }
    }

    /// <summary>Moves to the position; while paused the frame there is shown.</summary>
    public void Seek(TimeSpan position)
    {
        lock (_gate)
        {
            if (_disposed) return;
            SeekCore(Math.Max(0, position.TotalSeconds));
            _showOne = !_playing;
            Monitor.PulseAll(_gate);
        }
    }

    public void SetVolume(float gain)
    {
        if (_volume != null) _volume.Volume = gain;
    }

    /// <summary>Halts the decoder and the sound device.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _playing = false;
            _showOne = false;
            _out?.Stop();
            _sw.Stop();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            Monitor.PulseAll(_gate);

            CloseAudio();
            while (_videoPackets.Count > 0)
            {
                var p = (AVPacket*)_videoPackets.Dequeue();
                av_packet_free(&p);
            }
            var pkt = _pkt; av_packet_free(&pkt); _pkt = null;
            var vf = _vframe; av_frame_free(&vf); _vframe = null;
            var af = _aframe; av_frame_free(&af); _aframe = null;
            var vc = _video; avcodec_free_context(&vc); _video = null;
            sws_freeContext(_sws); _sws = null;
            var fmt = _fmt; avformat_close_input(&fmt); _fmt = null;
        }
    }

    /// <summary>
    /// The first frame, scaled down to at most 640 px on the long side, and the video's natural size;
    /// (null, 0, 0) when anything fails.
    /// </summary>
    public static (BitmapSource? image, int width, int height) TryCapturePoster(string path)
    {
        try
        {
            using var s = new FFmpegMp4Playback(path);
            int r;
            while ((r = s.ReceiveVideo()) == 0)
                s.ReadPacket();
            if (r < 0) return (null, 0, 0);

            int w = s._vframe->width, h = s._vframe->height;
            var k = Math.Min(1.0, 640.0 / Math.Max(w, h));
            int pw = Math.Max(1, (int)Math.Round(w * k)), ph = Math.Max(1, (int)Math.Round(h * k));
            var image = BitmapSource.Create(pw, ph, 96, 96, PixelFormats.Bgra32, null, s.ToBgra(pw, ph, null), pw * 4);
            image.Freeze();
            return (image, w, h);
        }
        catch
        {
            return (null, 0, 0);
        }
    }

    private static int Check(int r)
    {
        if (r >= 0) return r;
        var buf = stackalloc byte[256];
        av_strerror(r, buf, 256);
        throw new InvalidOperationException("FFmpeg: " + new string((sbyte*)buf));
    }

    private AVCodecContext* OpenDecoder(int index, AVCodec* codec)
    {
        var ctx = avcodec_alloc_context3(codec);
        ctx->thread_count = 0;
        ctx->pkt_timebase = _fmt->streams[index]->time_base;
        var r = avcodec_parameters_to_context(ctx, _fmt->streams[index]->codecpar);
        if (r >= 0) r = avcodec_open2(ctx, codec, null);
        if (r < 0) avcodec_free_context(&ctx);
        Check(r);
        return ctx;
    }

    private void OpenAudio()
    {
        AVCodec* codec = null;
        var index = av_find_best_stream(_fmt, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, _videoIndex, &codec, 0);
        if (index < 0) return;
        _audio = OpenDecoder(index, codec);
        _audioTb = av_q2d(_fmt->streams[index]->time_base);
        _audioRate = _audio->sample_rate;

        AVChannelLayout stereo;
        av_channel_layout_default(&stereo, 2);
        SwrContext* swr = null;
        Check(swr_alloc_set_opts2(&swr, &stereo, AVSampleFormat.AV_SAMPLE_FMT_FLT, _audioRate,
            &_audio->ch_layout, _audio->sample_fmt, _audioRate, 0, null));
        _swr = swr;
        Check(swr_init(_swr));

        _audioBuf = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(_audioRate, 2))
        {
            BufferDuration = TimeSpan.FromSeconds(30),
            DiscardOnBufferOverflow = true,
        };
        _volume = new VolumeSampleProvider(_audioBuf.ToSampleProvider());
        NewOutput();
        _audioIndex = index;
    }

    private void NewOutput()
    {
        _out = new WaveOutEvent { DesiredLatency = 200 };
        _out.Init(_volume);
        _audioWait = true;
    }

    private void CloseAudio()
    {
        _audioIndex = -1;
        try { _out?.Dispose(); } catch { }
        _out = null;
        _audioBuf = null;
        _volume = null;
        var swr = _swr; swr_free(&swr); _swr = null;
        var ac = _audio; avcodec_free_context(&ac); _audio = null;
    }

    /// <summary>Seconds played: the sound device's position, or the stopwatch, on top of the base.</summary>
    private double Counter
    {
        get
        {
            var o = _out;
            return o != null ? o.GetPosition() / (double)o.OutputWaveFormat.AverageBytesPerSecond : _sw.Elapsed.TotalSeconds;
        }
    }

    private double Clock() => _clockBase + Counter;

    /// <summary>
    /// Seeks to the key frame before the target; frames and samples before the target are decoded
    /// but dropped. The sound device is replaced, dropping the sound it still had queued.
    /// </summary>
    private void SeekCore(double seconds)
    {
        av_seek_frame(_fmt, -1, (long)(seconds * AV_TIME_BASE), AVSEEK_FLAG_BACKWARD);
        avcodec_flush_buffers(_video);
        if (_audio != null) avcodec_flush_buffers(_audio);
        while (_videoPackets.Count > 0)
        {
            var p = (AVPacket*)_videoPackets.Dequeue();
            av_packet_free(&p);
        }
        av_frame_unref(_vframe);
        _hasPending = _demuxEof = _drainSent = _ended = false;
        _audioBuf?.ClearBuffer();
        if (_out != null)
        {
            _out.Dispose();
            NewOutput();
        }
        _seekTarget = seconds;
        _audioNext = seconds;
        _clockBase = seconds - Counter;
    }

    private void Run()
    {
        while (true)
        {
            int wait;
            lock (_gate)
            {
                if (_disposed) return;
                if (!_playing && !_showOne)
                {
                    Monitor.Wait(_gate);
                    continue;
                }
                try { wait = Step(); }
                catch { wait = 20; }
                if (wait > 0) Monitor.Wait(_gate, wait);
            }
            if (wait == 0) Thread.Yield();
        }
    }

    /// <summary>One piece of work; returns how long to wait before the next one (ms).</summary>
    private int Step()
    {
        if (_audioWait && _playing && _out != null &&
            (_audioBuf!.BufferedDuration >= TimeSpan.FromSeconds(0.2) || _demuxEof))
        {
            _audioWait = false;
            _out.Play();
        }
        if (!_hasPending)
        {
            var r = ReceiveVideo();
            if (r == 0)
            {
                ReadPacket();
                return 0;
            }
            if (r < 0)
            {
                if (_showOne)
                {
                    _showOne = false;
                    return 0;
                }
                // Every frame is shown: the end comes once the sound queued behind the last one has played.
                if (_audioBuf != null && _audioBuf.BufferedBytes > 0) return 20;
                _playing = false;
                _ended = true;
                _out?.Pause();
                _sw.Stop();
                _dispatcher.BeginInvoke(_onEnded);
                return 0;
            }
            _hasPending = true;
        }

        var ahead = _pendingPts - Clock();
        if (_showOne || ahead <= 0)
        {
            Present();
            av_frame_unref(_vframe);
            _hasPending = _showOne = false;
            return 0;
        }
        // Until the frame is due, the reading keeps about a second of sound queued.
        if (_audioBuf != null && !_demuxEof && _audioBuf.BufferedDuration < TimeSpan.FromSeconds(1))
        {
            ReadPacket();
            return 0;
        }
        return (int)Math.Clamp(ahead * 1000, 1, 20);
    }

    /// <summary>1: a frame is in _vframe; 0: the decoder needs a packet not read yet; -1: no frames are left.</summary>
    private int ReceiveVideo()
    {
        while (true)
        {
            var r = avcodec_receive_frame(_video, _vframe);
            if (r == 0)
            {
                var ts = _vframe->best_effort_timestamp;
                if (ts != AV_NOPTS_VALUE) _pendingPts = ts * _videoTb;
                if (_pendingPts >= _seekTarget - 0.001) return 1;
                av_frame_unref(_vframe);
                continue;
            }
            if (r == AVERROR_EOF) return -1;
            if (_videoPackets.Count > 0)
            {
                var p = (AVPacket*)_videoPackets.Dequeue();
                avcodec_send_packet(_video, p);
                av_packet_free(&p);
            }
            else if (!_demuxEof) return 0;
            else if (_drainSent) return -1;
            else
            {
                avcodec_send_packet(_video, null);
                _drainSent = true;
            }
        }
    }

    private void ReadPacket()
    {
        if (av_read_frame(_fmt, _pkt) < 0)
        {
            _demuxEof = true;
            return;
        }
        if (_pkt->stream_index == _videoIndex)
            _videoPackets.Enqueue((IntPtr)av_packet_clone(_pkt));
        else if (_pkt->stream_index == _audioIndex && avcodec_send_packet(_audio, _pkt) >= 0)
        {
            while (avcodec_receive_frame(_audio, _aframe) == 0)
            {
                var t = _aframe->pts != AV_NOPTS_VALUE ? _aframe->pts * _audioTb : _audioNext;
                _audioNext = t + (double)_aframe->nb_samples / _audioRate;
                var max = swr_get_out_samples(_swr, _aframe->nb_samples);
                if (_audioBytes.Length < max * 8) _audioBytes = new byte[max * 8];
                int n;
                fixed (byte* p = _audioBytes)
                {
                    var outp = p;
                    n = swr_convert(_swr, &outp, max, _aframe->extended_data, _aframe->nb_samples);
                }
                av_frame_unref(_aframe);
                // Samples before a seek target are dropped so the sound starts where the picture does.
                var skip = t < _seekTarget ? (int)Math.Min(n, (_seekTarget - t) * _audioRate) : 0;
                if (n > skip) _audioBuf!.AddSamples(_audioBytes, skip * 8, (n - skip) * 8);
            }
        }
        av_packet_unref(_pkt);
    }

    private byte[] ToBgra(int w, int h, byte[]? reuse)
    {
        _sws = sws_getCachedContext(_sws, _vframe->width, _vframe->height, (AVPixelFormat)_vframe->format,
            w, h, AVPixelFormat.AV_PIX_FMT_BGRA, SWS_BILINEAR, null, null, null);
        var buf = reuse?.Length == w * h * 4 ? reuse : new byte[w * h * 4];
        // sws_scale reads four plane pointers and strides from dst; BGRA uses only the first.
        fixed (byte* p = buf)
            sws_scale(_sws, _vframe->data.ToArray(), _vframe->linesize.ToArray(), 0, _vframe->height,
                new byte*[] { p, null, null, null }, new[] { w * 4, 0, 0, 0 });
        return buf;
    }

    /// <summary>
    /// Hands the frame to the UI thread. While the UI has not copied the previous one yet, this one
    /// is dropped, so a slow UI skips frames instead of falling behind.
    /// </summary>
    private void Present()
    {
        if (Interlocked.CompareExchange(ref _uiBusy, 1, 0) != 0) return;
        int w = _vframe->width, h = _vframe->height;
        var pixels = _pixels = ToBgra(w, h, _pixels);
        _dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (_disposed) return;
                if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
                    _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                _bitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                _onFrame(_bitmap);
            }
            finally
            {
                Volatile.Write(ref _uiBusy, 0);
            }
        });
    }
}
