using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrasaTor.Reports
{
    // Reports that didn't get through, kept to send later: at most three, and anything over a week
    // old drops off.
    internal sealed class ReportQueue
    {
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
        public const int MaxReports = 3;

        private readonly string _dir;

        public ReportQueue(string dir)
        {
            _dir = dir;
        }

        public string Directory => _dir;

        // Keeps this compressed body to try again later.
        public void Add(byte[] gzippedBody)
        {
            System.IO.Directory.CreateDirectory(_dir);
            // The name carries the UTC time to the millisecond; Pending orders by write time, not
            // by name.
            string name = "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".json.gz";
            File.WriteAllBytes(Path.Combine(_dir, name), gzippedBody);
            // Pruning after the write means the new report counts among the three kept.
            Prune();
        }

        // What's queued, oldest first (the order to send them in).
        public List<string> Pending()
        {
            // Pruning first keeps expired reports out of the list.
            Prune();
            if (!System.IO.Directory.Exists(_dir))
            {
                return new List<string>();
            }
            return System.IO.Directory.GetFiles(_dir, "report-*.json.gz").OrderBy(f => File.GetLastWriteTimeUtc(f)).ToList();
        }

        public void Remove(string path)
        {
            try
            {
                // Only IOException is swallowed; a file that cannot be deleted is tried again on
                // the next prune.
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }

        // Drop everything over the week-old mark, and anything over the three newest.
        private void Prune()
        {
            if (!System.IO.Directory.Exists(_dir))
            {
                return;
            }
            // Newest first, so every index from 3 on is older than the three kept. Age is measured
            // from the last write time.
            List<string> files = System.IO.Directory.GetFiles(_dir, "report-*.json.gz")
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f)).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                if (i >= MaxReports || DateTime.UtcNow - File.GetLastWriteTimeUtc(files[i]) > MaxAge)
                {
                    Remove(files[i]);
                }
            }
        }
    }
}
