namespace RemoteControl.Shared;

public static class FileSink
{
    // Writes `bytes` into `dir` (created if needed), sanitizing the file name
    // and appending " (n)" until we find an unused name. Returns the full path.
    public static string Save(string dir, string name, byte[] bytes)
    {
        Directory.CreateDirectory(dir);
        // Strips directory parts so the write cannot leave dir.
        var safe = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(safe)) safe = "file";
        var path = Path.Combine(dir, safe);
        if (File.Exists(path))
        {
            var stem = Path.GetFileNameWithoutExtension(safe);
            var ext = Path.GetExtension(safe);
            int i = 1;
            // Probes "a (1).txt", "a (2).txt"... until a free name; check and write are not
            // atomic.
            do { path = Path.Combine(dir, $"{stem} ({i}){ext}"); i++; } while (File.Exists(path));
        }
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
