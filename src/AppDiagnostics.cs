/*
 * Writes failures to a size-capped log file on a background task, and plays optional sounds,
 * sending playback failures to that same log. Record bounds how many writes may be in flight,
 * serializes file access on one lock and swallows every exception, so logging never throws into
 * the caller.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Media;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace JalneNo
{
    // Non-blocking local diagnostics log for hardware and optional feature failures.
    internal static class AppDiagnostics
    {
        private static readonly object gate = new object();
        /// <summary>
        /// Counts writes that are queued or running; once eight are outstanding, a ninth call is
        /// dropped rather than queued.
        /// </summary>
        private static int pending;
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Diagnostics must never mask the application operation that was already failing.")]
        public static void Record(string operation, Exception error) { if (Interlocked.Increment(ref pending) > 8) { Interlocked.Decrement(ref pending); return; } Task.Run(() => { try { lock (gate) { string directory = AppSettings.SettingsDirectory; Directory.CreateDirectory(directory); string path = Path.Combine(directory, "diagnostics.log"); if (File.Exists(path) && new FileInfo(path).Length > 1048576L) { File.Copy(path, path + ".old", true); File.Delete(path); } File.AppendAllText(path, DateTime.UtcNow.ToString("u") + " " + operation + ": " + error?.ToString() + Environment.NewLine); } } catch (Exception) { } finally { Interlocked.Decrement(ref pending); } }); }
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Sound playback is optional and must not invalidate a completed action or block a pending modal response.")]
        public static void Play(SoundPlayer? player) { if (player == null) return; try { player.Play(); } catch (Exception error) when (error is IOException || error is InvalidOperationException || error is TimeoutException || error is SecurityException) { Record("Sound unavailable", error); } }
    }
}
