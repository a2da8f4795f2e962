/*
 * A disk-backed queue of upload jobs, one per archive name, read once from share-buffer.json under
 * the user's local application data when the class is first touched, and rewritten in full after
 * every change. Callers add files to a job, mark it ready, store gallery connection details,
 * record each uploaded file, and finally remove the job. All reads and writes share one lock.
 * Snapshot hands out copies so callers can work through the jobs without holding it.
 */
using System.IO;
using System.Text.Json;

namespace SelnoTia.Windows.Services;

/// <summary>Trwała kolejka plików z sesji do wysłania do galerii online (zapisywana na dysku).</summary>
public static class BoothShareBuffer
{
    /// <summary>
    /// Guards _jobs and the file write. The private helpers FindOrAdd and Save expect the caller to
    /// already hold it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// A missing, unreadable or malformed file yields an empty queue instead of an exception.
    /// </summary>
    private static List<Job> _jobs = Load();

    /// <summary>
    /// Serialized as-is by System.Text.Json, so the property names are the on-disk format.
    /// </summary>
    public sealed class Job
    {
        public string ArchiveName { get; set; } = "";
        public List<string> Files { get; set; } = new();
        public string? BaseUrl { get; set; }
        public string? SessionId { get; set; }
        public string? Token { get; set; }
        public string? GalleryUrl { get; set; }
        public List<string> Uploaded { get; set; } = new();
        public bool Ready { get; set; }

        /// <summary>
        /// New lists for Files and Uploaded, so later changes to the live job do not show in a
        /// copy, and changes to a copy do not reach the live job.
        /// </summary>
        public Job Copy() => new()
        {
            ArchiveName = ArchiveName,
            Files = Files.ToList(),
            BaseUrl = BaseUrl,
            SessionId = SessionId,
            Token = Token,
            GalleryUrl = GalleryUrl,
            Uploaded = Uploaded.ToList(),
            Ready = Ready
        };
    }

    public static bool HasPending
    {
        get { lock (Gate) return _jobs.Count > 0; }
    }

    /// <summary>
    /// Paths are de-duplicated ignoring case, so "A.jpg" then "a.jpg" stores one entry. Archive
    /// names match case-sensitively.
    /// </summary>
    public static void Enqueue(string path, string archiveName)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(archiveName))
        {
            return;
        }

        lock (Gate)
        {
            var job = FindOrAdd(archiveName);
            if (!job.Files.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
            {
                job.Files.Add(path);
            }

            // Saves even when the path was already present.
            Save();
        }
    }

    /// <summary>
    /// An unknown archive name is ignored; no job is created.
    /// </summary>
    public static void MarkReady(string archiveName)
    {
        lock (Gate)
        {
            var job = _jobs.FirstOrDefault(j => j.ArchiveName == archiveName);
            if (job == null)
            {
                return;
            }

            job.Ready = true;
            Save();
        }
    }

    public static IReadOnlyList<Job> Snapshot()
    {
        lock (Gate)
        {
            return _jobs.Select(j => j.Copy()).ToList();
        }
    }

    /// <summary>
    /// Overwrites all four fields, including with null.
    /// </summary>
    public static void RememberGallery(string archiveName, string? baseUrl, string? sessionId, string? token, string? galleryUrl)
    {
        lock (Gate)
        {
            var job = _jobs.FirstOrDefault(j => j.ArchiveName == archiveName);
            if (job == null)
            {
                return;
            }

            job.BaseUrl = baseUrl;
            job.SessionId = sessionId;
            job.Token = token;
            job.GalleryUrl = galleryUrl;
            Save();
        }
    }

    public static void MarkUploaded(string archiveName, string path)
    {
        lock (Gate)
        {
            var job = _jobs.FirstOrDefault(j => j.ArchiveName == archiveName);
            if (job == null)
            {
                return;
            }

            if (!job.Uploaded.Any(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
            {
                job.Uploaded.Add(path);
            }

            Save();
        }
    }

    /// <summary>
    /// Keeps Files and Ready but drops connection details and upload progress, so every file counts
    /// as unsent again.
    /// </summary>
    public static void ForgetGallery(string archiveName)
    {
        lock (Gate)
        {
            var job = _jobs.FirstOrDefault(j => j.ArchiveName == archiveName);
            if (job == null)
            {
                return;
            }

            job.BaseUrl = null;
            job.SessionId = null;
            job.Token = null;
            job.GalleryUrl = null;
            job.Uploaded.Clear();
            Save();
        }
    }

    public static void Remove(string archiveName)
    {
        lock (Gate)
        {
            // Removes each job with that name and saves even if none matched.
            _jobs.RemoveAll(j => j.ArchiveName == archiveName);
            Save();
        }
    }

    private static Job FindOrAdd(string archiveName)
    {
        var job = _jobs.FirstOrDefault(j => j.ArchiveName == archiveName);
        if (job != null)
        {
            return job;
        }

        job = new Job { ArchiveName = archiveName };
        _jobs.Add(job);
        return job;
    }

    /// <summary>
    /// Creates the folder on every call, so the first Load or Save works on a fresh profile.
    /// </summary>
    private static string FilePath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "share-buffer.json");
    }

    private static List<Job> Load()
    {
        try
        {
            var path = FilePath();
            if (!File.Exists(path))
            {
                return new List<Job>();
            }

            var json = File.ReadAllText(path);
            // A file holding the JSON literal null deserializes to null, which becomes an empty
            // queue.
            return JsonSerializer.Deserialize<List<Job>>(json) ?? new List<Job>();
        }
        catch
        {
            return new List<Job>();
        }
    }

    private static void Save()
    {
        try
        {
            // Write errors are swallowed, so the disk copy may lag memory until the next
            // successful save.
            File.WriteAllText(FilePath(), JsonSerializer.Serialize(_jobs));
        }
        catch
        {
        }
    }
}
