// Stand-in for the WinRT media-session API (Windows.Media.Control and the parts of
// Windows.Foundation and Windows.Storage.Streams that hubtools calls) off Windows. It plays
// the session service and one media player, whose state is the text file named by the
// environment variable MEDIA_SESSION (format in README.md). No variable or no file: no session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation {
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    /// <summary>
    /// This interface has only Status, Cancel and GetResults; the WinRT IAsyncOperation also has a
    /// Completed handler and, through IAsyncInfo, Id, ErrorCode and Close.
    /// </summary>
    public interface IAsyncOperation<T> {
        AsyncStatus Status { get; }
        void Cancel();
        T GetResults();
    }

    // Every operation of the stand-in completes at once.
    sealed class Done<T> : IAsyncOperation<T> {
        readonly T result;
        public Done(T result) { this.result = result; }
        public AsyncStatus Status { get { return AsyncStatus.Completed; } }
        public void Cancel() { }
        public T GetResults() { return result; }
    }
}

namespace Windows.Storage.Streams {
    public interface IRandomAccessStreamReference {
        IAsyncOperation<RandomAccessStreamWithContentType> OpenReadAsync();
    }

    sealed class FileStreamReference : IRandomAccessStreamReference {
        readonly string path;
        public FileStreamReference(string path) { this.path = path; }
        public IAsyncOperation<RandomAccessStreamWithContentType> OpenReadAsync() {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string type = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : "";
            return new Done<RandomAccessStreamWithContentType>(new RandomAccessStreamWithContentType(File.ReadAllBytes(path), type));
        }
    }

    // Both close as IDisposable, as WinRT's IClosable is seen from .NET; in memory there is nothing to release.
    public sealed class RandomAccessStreamWithContentType : IDisposable {
        internal readonly byte[] Data;
        internal RandomAccessStreamWithContentType(byte[] data, string contentType) { Data = data; ContentType = contentType; }
        public ulong Size { get { return (ulong)Data.Length; } }
        public string ContentType { get; private set; }
        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable {
        readonly RandomAccessStreamWithContentType stream;
        int loaded, read;
        public DataReader(RandomAccessStreamWithContentType stream) { this.stream = stream; }
        public void Dispose() { }
        public IAsyncOperation<uint> LoadAsync(uint count) {
            uint n = (uint)Math.Min(count, stream.Data.Length - loaded);
            loaded += (int)n;
            return new Done<uint>(n);
        }
        public void ReadBytes(byte[] value) {
            if (value.Length > loaded - read) throw new InvalidOperationException("not loaded");
            Array.Copy(stream.Data, read, value, 0, value.Length);
            read += value.Length;
        }
    }
}

namespace Windows.Media.Control {
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager {
        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
            return new Done<GlobalSystemMediaTransportControlsSessionManager>(new GlobalSystemMediaTransportControlsSessionManager());
        }

        public GlobalSystemMediaTransportControlsSession GetCurrentSession() {
            string file = Environment.GetEnvironmentVariable("MEDIA_SESSION");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            return new GlobalSystemMediaTransportControlsSession(file);
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSession {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        readonly string file;
        readonly DateTimeOffset written;
        readonly List<string[]> tracks = new List<string[]>();
        GlobalSystemMediaTransportControlsSessionPlaybackStatus status;
        double position;
        int track;

        internal GlobalSystemMediaTransportControlsSession(string file) {
            this.file = file;
            written = new DateTimeOffset(File.GetLastWriteTimeUtc(file));
            foreach (string line in File.ReadAllLines(file)) {
                int eq = line.IndexOf('=');
                if (line.Contains("|")) tracks.Add(line.Split('|'));
                else if (eq > 0) {
                    string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                    if (key == "app") SourceAppUserModelId = value;
                    else if (key == "status") status = (GlobalSystemMediaTransportControlsSessionPlaybackStatus)Enum.Parse(typeof(GlobalSystemMediaTransportControlsSessionPlaybackStatus), value);
                    else if (key == "position") position = double.Parse(value, IC);
                    else if (key == "track") track = int.Parse(value, IC);
                }
            }
        }

        public string SourceAppUserModelId { get; private set; }

        bool Playing { get { return status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing; } }
        string Field(int i) { return track >= 0 && track < tracks.Count && i < tracks[track].Length ? tracks[track][i] : ""; }

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() {
            string thumb = Field(5).Trim();
            return new Done<GlobalSystemMediaTransportControlsSessionMediaProperties>(new GlobalSystemMediaTransportControlsSessionMediaProperties {
                Title = Field(0), Artist = Field(1), AlbumTitle = Field(2), AlbumArtist = Field(3),
                Thumbnail = thumb.Length == 0 ? null : new FileStreamReference(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), thumb))
            });
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() {
            return new GlobalSystemMediaTransportControlsSessionPlaybackInfo {
                PlaybackStatus = status,
                Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls {
                    IsPlayPauseToggleEnabled = true, IsPlayEnabled = !Playing, IsPauseEnabled = Playing,
                    IsNextEnabled = track + 1 < tracks.Count, IsPreviousEnabled = track > 0
                }
            };
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() {
            double dur;
            double.TryParse(Field(4), NumberStyles.Float, IC, out dur);
            return new GlobalSystemMediaTransportControlsSessionTimelineProperties {
                StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromSeconds(dur),
                Position = TimeSpan.FromSeconds(position), LastUpdatedTime = written
            };
        }

        /// <summary>
        /// Toggle, skip and save act at once on the text file, and their result says only whether
        /// the move was in range and the write succeeded; in Windows the request goes to the player
        /// app, and the result says whether the app accepted it.
        /// </summary>
        public IAsyncOperation<bool> TryTogglePlayPauseAsync() {
            if (Playing) position += (DateTimeOffset.UtcNow - written).TotalSeconds;
            status = Playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            return Save();
        }

        public IAsyncOperation<bool> TrySkipNextAsync() { return Skip(1); }
        public IAsyncOperation<bool> TrySkipPreviousAsync() { return Skip(-1); }

        IAsyncOperation<bool> Skip(int by) {
            if (track + by < 0 || track + by >= tracks.Count) return new Done<bool>(false);
            track += by; position = 0;
            return Save();
        }

        IAsyncOperation<bool> Save() {
            var lines = new List<string> {
                "app=" + SourceAppUserModelId, "status=" + status,
                "position=" + position.ToString(IC), "track=" + track.ToString(IC)
            };
            foreach (string[] t in tracks) lines.Add(string.Join("|", t));
            try { File.WriteAllLines(file, lines); } catch (IOException) { return new Done<bool>(false); }
            return new Done<bool>(true);
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties {
        public string Title { get; internal set; }
        public string Artist { get; internal set; }
        public string AlbumTitle { get; internal set; }
        public string AlbumArtist { get; internal set; }
        public IRandomAccessStreamReference Thumbnail { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls {
        public bool IsPlayPauseToggleEnabled { get; internal set; }
        public bool IsPlayEnabled { get; internal set; }
        public bool IsPauseEnabled { get; internal set; }
        public bool IsNextEnabled { get; internal set; }
        public bool IsPreviousEnabled { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties {
        public TimeSpan StartTime { get; internal set; }
        public TimeSpan EndTime { get; internal set; }
        public TimeSpan Position { get; internal set; }
        public DateTimeOffset LastUpdatedTime { get; internal set; }
    }
}
