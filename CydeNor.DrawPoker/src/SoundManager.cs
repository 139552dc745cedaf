/*
 * Plays clips from a Sounds folder beside the executable, one at a time and skipping missing
 * files. Finish runs on end, failure or a 10-second watchdog, closes the player and waits 700 ms
 * before starting the next queued clip.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
namespace CydeNor.DrawPoker;
public sealed class SoundManager : IDisposable
{
    public bool Enabled { get; set; } = true;
    public double Volume { get => player.Volume; set => player.Volume = Math.Clamp(value, 0, 1); }
    private readonly MediaPlayer player = new(); private readonly Queue<string> queue = new(); private readonly DispatcherTimer watchdog = new() { Interval = TimeSpan.FromSeconds(10) }; private bool playing;
    public SoundManager() { player.Volume = .7; player.MediaEnded += (_, _) => Finish(); player.MediaFailed += (_, _) => Finish(); watchdog.Tick += (_, _) => Finish(); }
    /// <summary>
    /// At most four clips can wait in the queue, and further requests are dropped, as are all
    /// requests while disabled.
    /// </summary>
    public void Play(string file) { if (!Enabled || queue.Count >= 4) return; queue.Enqueue(file); Next(); }
    private void Next() { if (playing || queue.Count == 0) return; var path = Path.Combine(AppContext.BaseDirectory, "Sounds", queue.Dequeue()); if (!File.Exists(path)) { Next(); return; } playing = true; player.Open(new(path)); player.Play(); watchdog.Start(); }
    /// <summary>
    /// The playing check lets each clip finish only once, even if an end event and the watchdog
    /// both fire.
    /// </summary>
    private void Finish() { if (!playing) return; watchdog.Stop(); player.Stop(); player.Close(); playing = false; var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) }; timer.Tick += (_, _) => { timer.Stop(); Next(); }; timer.Start(); }
    public void Dispose() { watchdog.Stop(); player.Close(); }
}
