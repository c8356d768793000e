/*
 * Plays one of two chat alert sounds by finding a sound file and playing it on the WPF dispatcher,
 * or on the calling thread when no WPF application is running. Play looks for a sound in a fixed
 * order: a loose .wav, then the embedded WAV written out to disk, then a loose .mp3. PlayCore runs
 * under Gate. It stops whatever is playing, tries SoundPlayer for WAV files, and uses NAudio for
 * anything else or for a WAV that SoundPlayer rejects. The player fields are only changed under
 * Gate, and every failure is swallowed, so a missing or broken sound plays nothing.
 */
using System;
using System.IO;
using System.Media;
using System.Reflection;
using NAudio.Wave;
using GarviRia.Operator.Core;

namespace GarviRia.Operator.UI
{
    internal static class ChatAlertSounds
    {
        /// <summary>
        /// Serializes PlayCore and the NAudio PlaybackStopped handler, since both replace or
        /// release the shared player fields.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// At most one playback is live: after StopLocked and a start, either the NAudio pair or
        /// the SoundPlayer is set, never both.
        /// </summary>
        private static IWavePlayer? _waveOut;
        private static WaveStream? _waveStream;
        private static SoundPlayer? _soundPlayer;

        public static void PlayPrivateMessage()
        {
            Play("private_message");
        }

        public static void PlayAnswer()
        {
            Play("answer");
        }

        private static void Play(string baseName)
        {
            try
            {
                // A loose .wav wins over the embedded one, and an .mp3 is used only when neither
                // exists. Once EnsureEmbeddedWav has written res/answer.wav, the first Resolve
                // finds it on later calls.
                string? path =
                    Resolve(baseName + ".wav") ??
                    EnsureEmbeddedWav(baseName) ??
                    Resolve(baseName + ".mp3");

                if (path == null)
                {
                    return;
                }

                // Without a WPF application there is no dispatcher, so the sound starts
                // synchronously on the caller's thread.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    PlayCore(path);
                    return;
                }

                dispatcher.BeginInvoke(new Action(() => PlayCore(path)));
            }
            catch (Exception)
            {
            }
        }

        private static void PlayCore(string path)
        {
            lock (Gate)
            {
                try
                {
                    // A new alert cuts off the previous one instead of overlapping it.
                    StopLocked();

                    if (Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            _soundPlayer = new SoundPlayer(path);
                            // Load reads the file now, so a WAV that SoundPlayer cannot parse
                            // throws here and falls through to the NAudio path below.
                            _soundPlayer.Load();
                            _soundPlayer.Play();
                            return;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Reached for .mp3 files and for WAVs that SoundPlayer rejected.
                    _waveStream = new AudioFileReader(path);
                    _waveOut = new WaveOutEvent
                    {
                        DesiredLatency = 80
                    };
                    // The handler takes the gate itself because PlaybackStopped can arrive outside
                    // the lock held here. It releases only its own player: a stopped sound's event
                    // can arrive after the next sound has started.
                    _waveOut.PlaybackStopped += (s, _) =>
                    {
                        lock (Gate)
                        {
                            if (ReferenceEquals(s, _waveOut))
                                StopLocked();
                        }
                    };
                    _waveOut.Init(_waveStream);
                    _waveOut.Play();
                }
                catch (Exception)
                {
                    // Releases whatever part of the NAudio setup was created before the failure.
                    StopLocked();
                }
            }
        }

        /// <summary>
        /// Callers must hold Gate. Each release is wrapped on its own, so one throwing Stop or
        /// Dispose does not keep the later fields from being cleared.
        /// </summary>
        private static void StopLocked()
        {
            try
            {
                _waveOut?.Stop();
            }
            catch
            {
            }

            try
            {
                _waveOut?.Dispose();
            }
            catch
            {
            }

            _waveOut = null;

            try
            {
                _waveStream?.Dispose();
            }
            catch
            {
            }

            _waveStream = null;

            try
            {
                _soundPlayer?.Stop();
            }
            catch
            {
            }

            try
            {
                _soundPlayer?.Dispose();
            }
            catch
            {
            }

            _soundPlayer = null;
        }

        /// <summary>
        /// Returns the first existing file, checking install res, base res, install Resources, then
        /// base Resources, and null when none has it.
        /// </summary>
        private static string? Resolve(string fileName)
        {
            foreach (string dir in new[]
            {
                Path.Combine(AppPaths.InstallDirectory, "res"),
                Path.Combine(AppContext.BaseDirectory, "res"),
                Path.Combine(AppPaths.InstallDirectory, "Resources"),
                Path.Combine(AppContext.BaseDirectory, "Resources")
            })
            {
                string candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the resource "chat_alert_&lt;name&gt;.wav" to the install res folder and
        /// returns that path, or null when the resource is absent or writing fails.
        /// </summary>
        private static string? EnsureEmbeddedWav(string baseName)
        {
            try
            {
                string resourceName = "chat_alert_" + baseName + ".wav";
                var asm = Assembly.GetExecutingAssembly();
                using Stream? embedded = asm.GetManifestResourceStream(resourceName);
                if (embedded == null)
                {
                    return null;
                }

                string resDir = Path.Combine(AppPaths.InstallDirectory, "res");
                Directory.CreateDirectory(resDir);
                string targetPath = Path.Combine(resDir, baseName + ".wav");

                // The file is rewritten only when it is missing or its length differs from the
                // resource; a same-length file with other content is kept.
                if (!File.Exists(targetPath) || new FileInfo(targetPath).Length != embedded.Length)
                {
                    using FileStream outFile = File.Create(targetPath);
                    embedded.CopyTo(outFile);
                }

                // Any error, such as an unwritable install folder, yields null so Play goes on to
                // try the .mp3.
                return File.Exists(targetPath) ? targetPath : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
