/*
 * Moves text or files between the system clipboard and ClipboardMessage objects. Each read or
 * write runs on its own short-lived STA thread through RunStaAsync. Every clipboard call goes
 * through Retry, because another program may hold the clipboard. Reading adds the UTF-8 size of
 * the text and the length of each file to one running total, which ClipboardLimits checks before
 * each file's bytes are loaded. Writing files puts them in a fresh folder under a temp root, after
 * pruning folders older than six hours, and places their paths on the clipboard as a file drop
 * list.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteControl.Shared;

namespace RemoteControl.Agent;

/// <summary>
/// Zwischenablage des Agent-Rechners: Text oder Dateien, deren Umfang
/// <see cref="ClipboardLimits"/> begrenzt.
///
/// Dateien werden als <b>Kopien</b> übertragen: gelesen wird ihr Inhalt,
/// eingehende Dateien werden in einen eigenen Ordner geschrieben.
/// </summary>
internal static class ClipboardBridge
{
    /// <summary>Eingehende Dateien landen hier; nach sechs Stunden wird aufgeräumt.</summary>
    private static readonly string ReceiveRoot =
        Path.Combine(Path.GetTempPath(), "EvraTra", "Agent");

    /// <summary>Übergabe-Ordner löschen, die älter als sechs Stunden sind.</summary>
    private static void PruneOldTransfers()
    {
        try
        {
            // Age is judged by each folder's creation time. A folder that cannot be deleted is
            // skipped and tried again on the next write.
            var cutoff = DateTime.UtcNow - TimeSpan.FromHours(6);
            foreach (var dir in Directory.GetDirectories(ReceiveRoot))
            {
                try
                {
                    if (Directory.GetCreationTimeUtc(dir) < cutoff)
                        Directory.Delete(dir, recursive: true);
                }
                catch (IOException)
                {
                    // gerade noch in Gebrauch – beim nächsten Mal wieder dran
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (DirectoryNotFoundException)
        {
            // noch nie eine Datei eingefügt
        }
    }

    /// <summary>Aktuellen Inhalt lesen – Text und Dateien, soweit vorhanden.</summary>
    public static Task<ClipboardMessage?> ReadAsync()
        => RunStaAsync<ClipboardMessage?>(() =>
        {
            var result = new ClipboardMessage();

            string? text = null;
            // The assignment inside the lambda fills the captured local, because Retry only takes
            // an Action.
            Retry(() => text = Clipboard.ContainsText() ? Clipboard.GetText() : null);
            // Text counts by its UTF-8 byte length, so "ä" adds 2 to the total.
            long total = text is null ? 0 : Encoding.UTF8.GetByteCount(text);
            ClipboardLimits.EnsureWithinLimit(total);
            result.Text = text;

            StringCollection? paths = null;
            Retry(() => paths = Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList() : null);
            if (paths != null)
            {
                foreach (var file in paths.Cast<string>())
                {
                    // Entries that are not existing files, such as folders in the drop list, are
                    // skipped and not counted.
                    if (!File.Exists(file))
                        continue;
                    var info = new FileInfo(file);
                    total += info.Length;
                    // The limit is checked with this file's length added before ReadAllBytes runs,
                    // so a file that would break the limit is never read.
                    ClipboardLimits.EnsureWithinLimit(total);
                    result.Files.Add(new ClipboardFile { Name = info.Name, Data = File.ReadAllBytes(file) });
                }
            }
            return result;
        });

    /// <summary>Einkommenden Inhalt in die Zwischenablage legen.</summary>
    public static Task WriteAsync(ClipboardMessage message)
        => RunStaAsync(() =>
        {
            // When files arrive, any text in the message is not put on the clipboard.
            if (message.Files.Count > 0)
            {
                Directory.CreateDirectory(ReceiveRoot);
                PruneOldTransfers();
                // je Übergabe ein eigener Ordner – der Dateiname bleibt so, wie
                // er kopiert war, und gleichnamige Dateien aus zwei Übergaben
                // kämen sich nicht in die Quere
                var folder = Path.Combine(ReceiveRoot, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);

                var paths = new StringCollection();
                foreach (var file in message.Files)
                {
                    // GetFileName keeps only the last path part of an incoming name, so
                    // "sub\report.txt" is written as "report.txt".
                    var name = Path.GetFileName(file.Name);
                    if (string.IsNullOrWhiteSpace(name))
                        name = "Dokument";
                    var target = UniquePath(folder, name);
                    File.WriteAllBytes(target, file.Data);
                    paths.Add(target);
                }
                Retry(() => Clipboard.SetFileDropList(paths));
            }
            else
            {
                Retry(() => Clipboard.SetText(message.Text ?? string.Empty));
            }
            // The result only gives RunStaAsync a type to complete with; callers get a plain Task.
            return true;
        });

    private static string UniquePath(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        // If "report.txt" exists, the next try is "report (2).txt", then "report (3).txt", until a
        // free name is found.
        for (var i = 2; File.Exists(path); i++)
            path = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }

    /// <summary>
    /// Die Zwischenablage ist ein geteiltes Gut: hält ein anderes Programm sie
    /// gerade fest, kommt sie mit <c>ExternalException</c> zurück – kurz darauf
    /// klappt es meistens. Nach fünf Wiederholungen geht der Fehler durch.
    /// </summary>
    private static void Retry(Action action)
    {
        // Attempts 0 to 4 are caught and retried after 40 ms. That makes six tries in all and
        // about 200 ms of waiting before the sixth ExternalException propagates; any other
        // exception propagates at once.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (ExternalException) when (attempt < 5)
            {
                Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// Die Zwischenablage-API verlangt einen STA-Thread – jeder Aufruf bekommt
    /// einen eigenen Hintergrund-Thread, das Ergebnis kommt als Task zurück.
    /// </summary>
    private static Task<T> RunStaAsync<T>(Func<T> action)
    {
        // Continuations run asynchronously, so code awaiting the task does not run on the STA
        // thread that is about to end.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A background thread does not keep the process alive if a clipboard call hangs. Any
        // exception from the action is passed to the task rather than lost on the thread.
        var sta = new Thread(() =>
        {
            try { completion.SetResult(action()); }
            catch (Exception ex) { completion.SetException(ex); }
        })
        { IsBackground = true, Name = "Clipboard STA" };
        sta.SetApartmentState(ApartmentState.STA);
        sta.Start();
        return completion.Task;
    }
}
