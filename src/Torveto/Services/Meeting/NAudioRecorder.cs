/*
 * Captures 16-bit mono PCM from a microphone through NAudio's WaveInEvent and cuts it into WAV
 * segments. Each capture callback sends its bytes raw through PcmChunkReady and also appends them
 * to a locked buffer. Once the buffer holds a full segment, it is wrapped as WAV and raised
 * through SegmentReady with a running index. StopAsync closes the device and returns any leftover
 * audio as a final segment.
 */
using NAudio.Wave;

namespace Torveto.Services.Meeting;

public class NAudioRecorder : IAudioRecorder, IStreamingAudioSource
{
    private readonly MeetingSettings _settings;
    private WaveInEvent? _waveIn;

    // PCM 缓冲区
    private readonly object _bufferLock = new();
    /// <summary>
    /// Filled from the capture callback and drained by StopAsync, so every access holds
    /// _bufferLock.
    /// </summary>
    private readonly List<byte> _buffer = new();
    private int _segmentIndex;
    private DateTimeOffset _segmentStartTime;
    private bool _isRecording;

    public bool IsRecording => _isRecording;
    public event EventHandler<AudioSegment>? SegmentReady;
    public event EventHandler<Exception>? RecordingError;
    public event Action<byte[]>? PcmChunkReady;

    public NAudioRecorder(MeetingSettings settings)
    {
        _settings = settings;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Starting while already recording does nothing; the open device and the buffer stay as
        // they are.
        if (_isRecording) return Task.CompletedTask;

        _segmentIndex = 0;
        _segmentStartTime = DateTimeOffset.Now;
        lock (_bufferLock) _buffer.Clear();

        // 选择麦克风设备
        int deviceNumber = _settings.MicrophoneDeviceNumber >= 0
            ? _settings.MicrophoneDeviceNumber
            : -1; // -1 即 WAVE_MAPPER，系统默认麦克风

        // With 100 ms buffers at 16000 Hz, each DataAvailable callback carries roughly 3200 bytes.
        _waveIn = new WaveInEvent
        {
            DeviceNumber = deviceNumber,
            WaveFormat = new WaveFormat(_settings.SampleRate, 16, 1), // 16-bit, mono
            BufferMilliseconds = 100 // 100ms 缓冲
        };

        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        // The flag is set before StartRecording so that the guard in OnDataAvailable does not drop
        // the first callbacks.
        _isRecording = true;
        try
        {
            _waveIn.StartRecording();
        }
        catch
        {
            // 没打开（没有麦克风/被占用）：放下设备，下次还能重新开始
            _isRecording = false;
            _waveIn.Dispose();
            _waveIn = null;
            throw;
        }

        return Task.CompletedTask;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Once StopAsync or Dispose clears the flag, late callbacks are ignored, as are empty
        // ones.
        if (!_isRecording || e.BytesRecorded <= 0) return;

        var frame = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, frame, 0, e.BytesRecorded);
        PcmChunkReady?.Invoke(frame);

        // The segment is taken out inside the lock but converted and raised after it, so
        // SegmentReady handlers never run while the lock is held.
        byte[]? segmentToEmit = null;
        int segmentIndex = 0;
        double segmentDuration = 0;
        DateTimeOffset segmentStart = default;

        lock (_bufferLock)
        {
            for (int i = 0; i < e.BytesRecorded; i++)
                _buffer.Add(e.Buffer[i]);

            // 计算当前缓冲时长（每秒的 PCM 数据量 = sampleRate * bytesPerSample * channels）
            // 16kHz, 16-bit, mono = 16000 * 2 * 1 = 32000 bytes/sec
            int bytesPerSecond = _settings.SampleRate * 2;
            double bufferDuration = (double)_buffer.Count / bytesPerSecond;

            // With the defaults of 16000 Hz and 20 s, a segment is cut once the buffer reaches
            // 640000 bytes. Chunks arrive whole, so the duration may slightly exceed 20 s.
            if (bufferDuration >= _settings.SegmentDurationSeconds)
            {
                segmentToEmit = _buffer.ToArray();
                _buffer.Clear();
                segmentIndex = _segmentIndex++;
                segmentDuration = bufferDuration;
                segmentStart = _segmentStartTime;
                _segmentStartTime = DateTimeOffset.Now;
            }
        }

        if (segmentToEmit != null)
        {
            var wav = PcmToWav(segmentToEmit, _settings.SampleRate);
            SegmentReady?.Invoke(this, new AudioSegment
            {
                SegmentIndex = segmentIndex,
                WavBytes = wav,
                DurationSeconds = segmentDuration,
                StartTime = segmentStart
            });
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A normal stop raises nothing; only a stop that carries an exception is reported.
        if (e.Exception != null)
            RecordingError?.Invoke(this, e.Exception);
    }

    public Task<AudioSegment?> StopAsync()
    {
        if (!_isRecording) return Task.FromResult<AudioSegment?>(null);

        _isRecording = false;
        _waveIn?.StopRecording();
        _waveIn?.Dispose();
        _waveIn = null;

        lock (_bufferLock)
        {
            // Leftover audio shorter than a segment is returned with the current index, which is
            // not advanced. For example, 160000 bytes at 16000 Hz gives DurationSeconds 5.
            if (_buffer.Count > 0)
            {
                int bytesPerSecond = _settings.SampleRate * 2;
                var wav = _buffer.ToArray();
                _buffer.Clear();

                var segment = new AudioSegment
                {
                    SegmentIndex = _segmentIndex,
                    WavBytes = PcmToWav(wav, _settings.SampleRate),
                    DurationSeconds = (double)wav.Length / bytesPerSecond,
                    StartTime = _segmentStartTime
                };
                return Task.FromResult<AudioSegment?>(segment);
            }
        }

        return Task.FromResult<AudioSegment?>(null);
    }

    /// <summary>将裸 PCM 数据包装为 WAV 格式。</summary>
    private static byte[] PcmToWav(byte[] pcm, int sampleRate)
    {
        // Prefixes a 44-byte RIFF/WAVE header; the RIFF size is 36 plus the data length, so 640000
        // PCM bytes give a 640044-byte file.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write("RIFF"u8);
        bw.Write(36 + pcm.Length);
        bw.Write("WAVE"u8);
        bw.Write("fmt "u8);
        bw.Write(16);
        bw.Write((short)1);          // PCM format
        bw.Write((short)1);          // Mono
        bw.Write(sampleRate);
        bw.Write(sampleRate * 2);    // bytes per second
        bw.Write((short)2);          // block align
        bw.Write((short)16);         // bits per sample
        bw.Write("data"u8);
        bw.Write(pcm.Length);
        bw.Write(pcm);

        bw.Flush();
        return ms.ToArray();
    }

    public void Dispose()
    {
        // Releases the device without returning buffered audio; only StopAsync produces a final
        // segment.
        _isRecording = false;
        _waveIn?.Dispose();
        _waveIn = null;
    }
}
