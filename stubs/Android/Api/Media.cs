// Stand-in for Mono.Android's Android.Media types (audio focus, media session, PCM WAV extractor and pass-through codec) used by the app.
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Java.Nio;

namespace Android.Media
{
    public enum AudioFocus
    {
        None = 0, Gain = 1, GainTransient = 2, GainTransientMayDuck = 3, GainTransientExclusive = 4,
        Loss = -1, LossTransient = -2, LossTransientCanDuck = -3,
    }

    public enum AudioFocusRequest { Failed = 0, Granted = 1, Delayed = 2 }

    public enum Mode { Normal = 0, Ringtone = 1, InCall = 2, InCommunication = 3 }

    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }

    public enum AudioUsageKind { Unknown = 0, Media = 1 }

    public enum AudioContentType { Unknown = 0, Speech = 1, Music = 2 }

    public enum Encoding { Pcm16bit = 2, Pcm8bit = 3, PcmFloat = 4 }

    public sealed class AudioAttributes : Java.Lang.Object
    {
        private AudioAttributes() { }

        public AudioUsageKind Usage { get; private set; }
        public AudioContentType ContentType { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly AudioAttributes _a = new();
            public Builder? SetUsage(AudioUsageKind usage) { _a.Usage = usage; return this; }
            public Builder? SetContentType(AudioContentType contentType) { _a.ContentType = contentType; return this; }
            /// <summary>
            /// Build hands back the builder's single object, so later setter calls change an
            /// instance already built; Android's builders create a separate object on each Build.
            /// The AudioFocusRequestClass, MediaMetadata and PlaybackState builders in this stub do
            /// the same.
            /// </summary>
            public AudioAttributes Build() => _a;
        }
    }

    public sealed class AudioFocusRequestClass : Java.Lang.Object
    {
        private AudioFocusRequestClass(AudioFocus focusGain) => FocusGain = focusGain;

        public AudioFocus FocusGain { get; }
        public AudioAttributes? AudioAttributes { get; private set; }
        public bool AcceptsDelayedFocusGain { get; private set; }
        internal AudioManager.IOnAudioFocusChangeListener? Listener { get; private set; }
        internal Handler? ListenerHandler { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly AudioFocusRequestClass _r;
            public Builder(AudioFocus focusGain) => _r = new AudioFocusRequestClass(focusGain);

            public Builder SetAudioAttributes(AudioAttributes attributes) { _r.AudioAttributes = attributes; return this; }

            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener, Handler handler)
            {
                _r.Listener = listener;
                _r.ListenerHandler = handler;
                return this;
            }

            public Builder SetAcceptsDelayedFocusGain(bool acceptsDelayedFocusGain) { _r.AcceptsDelayedFocusGain = acceptsDelayedFocusGain; return this; }
            public AudioFocusRequestClass Build() => _r;
        }
    }

    public sealed class AudioManager : Java.Lang.Object
    {
        private IOnAudioFocusChangeListener? _holder;

        internal AudioManager() { }

        public Mode Mode => DeviceState.AudioMode;

        // The listener that holds audio focus now, if any.
        public IOnAudioFocusChangeListener? FocusHolder => _holder;

        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest)
            => Grant(focusRequest.Listener);

        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener? l, Stream streamType, AudioFocus durationHint)
            => Grant(l);

        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest)
            => Abandon(focusRequest.Listener);

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener? l) => Abandon(l);

        // Focus goes to the requester unless a call is in progress; the previous holder is told it lost focus.
        private AudioFocusRequest Grant(IOnAudioFocusChangeListener? listener)
        {
            // During a call every request fails here, even when AcceptsDelayedFocusGain is set;
            // Android answers Delayed in that case and grants focus once the call ends.
            if (Mode is Mode.InCall or Mode.InCommunication)
                return AudioFocusRequest.Failed;
            var previous = Interlocked.Exchange(ref _holder, listener);
            if (previous is not null && !ReferenceEquals(previous, listener))
                DeviceState.Post(() => previous.OnAudioFocusChange(AudioFocus.Loss));
            return AudioFocusRequest.Granted;
        }

        private AudioFocusRequest Abandon(IOnAudioFocusChangeListener? listener)
        {
            // Abandoning only clears the holder; unlike Android's focus stack, a listener that
            // lost focus to a transient request gets no Gain back.
            Interlocked.CompareExchange(ref _holder, null, listener);
            return AudioFocusRequest.Granted;
        }

        internal void RaiseFocusChange(AudioFocus change)
        {
            var holder = _holder;
            if (holder is null)
                return;
            if (change == AudioFocus.Loss)
                Interlocked.CompareExchange(ref _holder, null, holder);
            DeviceState.Post(() => holder.OnAudioFocusChange(change));
        }

        public interface IOnAudioFocusChangeListener : IJavaObject
        {
            void OnAudioFocusChange(AudioFocus focusChange);
        }
    }

    public sealed class MediaMetadata : Java.Lang.Object
    {
        public const string MetadataKeyTitle = "android.media.metadata.TITLE";
        public const string MetadataKeyArtist = "android.media.metadata.ARTIST";
        public const string MetadataKeyDuration = "android.media.metadata.DURATION";
        public const string MetadataKeyAlbumArt = "android.media.metadata.ALBUM_ART";
        public const string MetadataKeyArt = "android.media.metadata.ART";

        private readonly Dictionary<string, object?> _values = new();

        private MediaMetadata() { }

        public string? GetString(string key) => _values.GetValueOrDefault(key) as string;
        public long GetLong(string key) => _values.GetValueOrDefault(key) is long l ? l : 0;
        public Bitmap? GetBitmap(string key) => _values.GetValueOrDefault(key) as Bitmap;

        public sealed class Builder : Java.Lang.Object
        {
            private readonly MediaMetadata _m = new();
            public Builder PutString(string key, string? value) { _m._values[key] = value; return this; }
            public Builder PutLong(string key, long value) { _m._values[key] = value; return this; }
            public Builder PutBitmap(string key, Bitmap? value) { _m._values[key] = value; return this; }
            public MediaMetadata Build() => _m;
        }
    }

    public enum MediaExtractorSeekTo { PreviousSync = 0, NextSync = 1, ClosestSync = 2 }

    [Flags]
    public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2, EndOfStream = 4 }

    public enum MediaCodecConfigFlags { None = 0, Encode = 1 }

    public enum MediaCodecInfoState { TryAgainLater = -1, OutputFormatChanged = -2, OutputBuffersChanged = -3 }

    public sealed class MediaFormat : Java.Lang.Object
    {
        public const string KeyMime = "mime";
        public const string KeySampleRate = "sample-rate";
        public const string KeyChannelCount = "channel-count";
        public const string KeyPcmEncoding = "pcm-encoding";

        private readonly Dictionary<string, object> _values = new();

        internal MediaFormat() { }

        internal MediaFormat(MediaFormat other) => _values = new(other._values);

        internal void Set(string key, object value) => _values[key] = value;

        public bool ContainsKey(string name) => _values.ContainsKey(name);
        public string? GetString(string name) => _values.GetValueOrDefault(name) as string;

        public int GetInteger(string name)
            => _values.TryGetValue(name, out var v) && v is int i ? i : throw new InvalidCastException("No integer " + name);
    }

    // Reads 16-bit PCM WAV files: one raw audio track, handed out in chunks of frames.
    public sealed class MediaExtractor : Java.Lang.Object
    {
        private const int ChunkFrames = 4096;

        private FileStream? _file;
        private MediaFormat? _format;
        private long _dataOffset;
        private long _dataLength;
        private int _blockAlign;
        private int _sampleRate;
        private long _position; // byte offset within the data chunk
        private bool _selected;

        public int TrackCount => _format is null ? 0 : 1;

        public void SetDataSource(string path)
        {
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                using var reader = new BinaryReader(file, System.Text.Encoding.ASCII, leaveOpen: true);
                if (new string(reader.ReadChars(4)) != "RIFF")
                    throw new Java.IO.IOException("Failed to instantiate extractor.");
                reader.ReadInt32();
                if (new string(reader.ReadChars(4)) != "WAVE")
                    throw new Java.IO.IOException("Failed to instantiate extractor.");

                int channels = 0, bits = 0, audioFormat = 0;
                while (file.Position + 8 <= file.Length)
                {
                    var id = new string(reader.ReadChars(4));
                    var size = reader.ReadUInt32();
                    var next = file.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        audioFormat = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        _sampleRate = reader.ReadInt32();
                        reader.ReadInt32();
                        _blockAlign = reader.ReadUInt16();
                        bits = reader.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        _dataOffset = file.Position;
                        _dataLength = Math.Min(size, file.Length - file.Position);
                        break;
                    }
                    file.Position = next;
                }

                // Only 16-bit integer PCM in a RIFF/WAVE file is accepted, and any other file
                // throws; Android's MediaExtractor also reads other containers and sample formats.
                if (audioFormat != 1 || bits != 16 || channels < 1 || _dataOffset == 0)
                    throw new Java.IO.IOException("Failed to instantiate extractor.");

                _format = new MediaFormat();
                _format.Set(MediaFormat.KeyMime, "audio/raw");
                _format.Set(MediaFormat.KeySampleRate, _sampleRate);
                _format.Set(MediaFormat.KeyChannelCount, channels);
                _format.Set(MediaFormat.KeyPcmEncoding, (int)Encoding.Pcm16bit);
                _file = file;
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        public MediaFormat GetTrackFormat(int index)
            => index == 0 && _format is not null ? new MediaFormat(_format) : throw new ArgumentOutOfRangeException(nameof(index));

        public void SelectTrack(int index)
        {
            if (index != 0 || _format is null)
                throw new ArgumentOutOfRangeException(nameof(index));
            _selected = true;
        }

        // Presentation time of the current chunk in microseconds, or -1 when no sample is left.
        public long SampleTime
            => _selected && _position < _dataLength ? _position / _blockAlign * 1_000_000L / _sampleRate : -1;

        // Every PCM frame is a sync point, so all modes land on the frame at (or before) the time.
        public void SeekTo(long timeUs, MediaExtractorSeekTo mode)
        {
            var frame = Math.Max(0, timeUs) * _sampleRate / 1_000_000L;
            _position = Math.Min(frame * _blockAlign, _dataLength);
        }

        public int ReadSampleData(ByteBuffer byteBuf, int offset)
        {
            if (!_selected || _file is null || _position >= _dataLength)
                return -1;
            var count = (int)Math.Min(Math.Min(ChunkFrames * (long)_blockAlign, _dataLength - _position), byteBuf.Array.Length - offset);
            count -= count % _blockAlign;
            _file.Position = _dataOffset + _position;
            _file.ReadExactly(byteBuf.Array, offset, count);
            byteBuf.Position(0);
            byteBuf.Limit(offset + count);
            return count;
        }

        public bool Advance()
        {
            if (_position >= _dataLength)
                return false;
            _position = Math.Min(_position + ChunkFrames * (long)_blockAlign, _dataLength);
            return _position < _dataLength;
        }

        public void Release()
        {
            _file?.Dispose();
            _file = null;
        }
    }

    // A decoder for raw PCM ("audio/raw"): input bytes come out unchanged, after one output-format change.
    public sealed class MediaCodec : Java.Lang.Object
    {
        public const int InfoTryAgainLater = -1;
        public const int InfoOutputFormatChanged = -2;

        private const int InputBufferCount = 4;
        private const int BufferCapacity = 64 * 1024;

        private readonly ByteBuffer[] _inputs = Enumerable.Range(0, InputBufferCount).Select(_ => ByteBuffer.Allocate(BufferCapacity)).ToArray();
        private readonly Queue<int> _freeInputs = new();
        private readonly Queue<(ByteBuffer Data, int Size, long TimeUs, MediaCodecBufferFlags Flags)> _pending = new();
        private readonly Dictionary<int, ByteBuffer> _outputs = new();
        private int _nextOutput;
        private MediaFormat? _format;
        private bool _started;
        private bool _formatAnnounced;

        private MediaCodec() { }

        public MediaFormat? OutputFormat => _formatAnnounced ? _format : null;

        /// <summary>
        /// Only the raw pass-through decoder exists in this stub; other MIME types throw
        /// IOException, whereas Android offers decoders for common compressed audio formats.
        /// </summary>
        public static MediaCodec CreateDecoderByType(string type)
            => type == "audio/raw" ? new MediaCodec() : throw new Java.IO.IOException("No decoder for " + type);

        public void Configure(MediaFormat? format, Java.Lang.Object? surface, Java.Lang.Object? crypto, MediaCodecConfigFlags flags)
            => _format = format is null ? new MediaFormat() : new MediaFormat(format);

        public void Start()
        {
            if (_format is null)
                throw new InvalidOperationException("Codec not configured");
            _started = true;
            _freeInputs.Clear();
            for (var i = 0; i < InputBufferCount; i++)
                _freeInputs.Enqueue(i);
        }

        public int DequeueInputBuffer(long timeoutUs)
            => _started && _freeInputs.TryDequeue(out var index) ? index : InfoTryAgainLater;

        /// <summary>
        /// The returned buffer keeps whatever position and limit it last had, unlike Android, which
        /// hands out an input buffer that is already cleared.
        /// </summary>
        public ByteBuffer? GetInputBuffer(int index) => _started && index is >= 0 and < InputBufferCount ? _inputs[index] : null;

        public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
        {
            var data = ByteBuffer.Allocate(Math.Max(size, 1));
            Array.Copy(_inputs[index].Array, offset, data.Array, 0, size);
            _pending.Enqueue((data, size, presentationTimeUs, flags));
            _freeInputs.Enqueue(index);
        }

        public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
        {
            if (!_started)
                throw new InvalidOperationException("Codec not started");
            if (!_formatAnnounced)
            {
                _formatAnnounced = true;
                return InfoOutputFormatChanged;
            }
            if (!_pending.TryDequeue(out var item))
                return InfoTryAgainLater;
            var index = _nextOutput++;
            item.Data.Clear();
            _outputs[index] = item.Data;
            info.Offset = 0;
            info.Size = item.Size;
            info.PresentationTimeUs = item.TimeUs;
            info.Flags = item.Flags;
            return index;
        }

        public ByteBuffer? GetOutputBuffer(int index) => _outputs.GetValueOrDefault(index);

        public void ReleaseOutputBuffer(int index, bool render) => _outputs.Remove(index);

        public void Stop()
        {
            // The configured format and _formatAnnounced survive Stop, so Start works again
            // without Configure and no second InfoOutputFormatChanged is reported. Android
            // requires Configure after stop and reports the output format again.
            _started = false;
            _pending.Clear();
            _outputs.Clear();
        }

        /// <summary>
        /// Release only stops the codec here, so it can be started again; on Android, any use of a
        /// released codec throws.
        /// </summary>
        public void Release() => Stop();

        public sealed class BufferInfo : Java.Lang.Object
        {
            public int Offset { get; set; }
            public int Size { get; set; }
            public long PresentationTimeUs { get; set; }
            public MediaCodecBufferFlags Flags { get; set; }
        }
    }
}

namespace Android.Media.Session
{
    public enum PlaybackStateCode { None = 0, Stopped = 1, Paused = 2, Playing = 3 }

    public sealed class PlaybackState : Java.Lang.Object
    {
        public const long ActionStop = 1;
        public const long ActionPause = 2;
        public const long ActionPlay = 4;
        public const long ActionSkipToPrevious = 16;
        public const long ActionSkipToNext = 32;
        public const long ActionSeekTo = 256;
        public const long ActionPlayPause = 512;

        private PlaybackState() { }

        public long Actions { get; private set; }
        public PlaybackStateCode State { get; private set; }
        public long Position { get; private set; }
        public float PlaybackSpeed { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly PlaybackState _s = new();
            public Builder SetActions(long actions) { _s.Actions = actions; return this; }

            public Builder SetState(PlaybackStateCode state, long position, float playbackSpeed)
            {
                _s.State = state;
                _s.Position = position;
                _s.PlaybackSpeed = playbackSpeed;
                return this;
            }

            public PlaybackState Build() => _s;
        }
    }

    public sealed class MediaSession : Java.Lang.Object
    {
        private bool _active;

        public MediaSession(Context context, string tag)
        {
            Tag = tag;
            SessionToken = new Token();
        }

        public string Tag { get; }
        public Token SessionToken { get; }
        public Callback? SessionCallback { get; private set; }
        public MediaMetadata? Metadata { get; private set; }
        public PlaybackState? PlaybackState { get; private set; }

        // Active sessions are listed in DeviceState.MediaSessions (what lock screen and headset buttons reach).
        public bool Active
        {
            get => _active;
            set
            {
                _active = value;
                lock (DeviceState.MediaSessions)
                {
                    DeviceState.MediaSessions.Remove(this);
                    if (value)
                        DeviceState.MediaSessions.Add(this);
                }
            }
        }

        /// <summary>
        /// The handler is ignored here; on Android the callbacks run on that handler's thread.
        /// </summary>
        public void SetCallback(Callback? callback, Handler? handler) => SessionCallback = callback;
        public void SetMetadata(MediaMetadata? metadata) => Metadata = metadata;
        public void SetPlaybackState(PlaybackState? state) => PlaybackState = state;

        public void Release()
        {
            Active = false;
            SessionCallback = null;
        }

        public sealed class Token : Java.Lang.Object
        {
            internal Token() { }
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnSeekTo(long pos) { }
            public virtual void OnStop() { }
        }
    }
}
