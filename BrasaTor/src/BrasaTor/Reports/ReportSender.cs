using System;
using System.Collections;
using System.IO;
using UnityEngine.Networking;

namespace BrasaTor.Reports
{
    // Sends packed reports (gzipped JSON) to the report server, and at start the ones queued because
    // an earlier send didn't get through.
    internal static class ReportSender
    {
        internal static ReportQueue Queue => new ReportQueue(Path.Combine(BepInEx.Paths.CachePath, "BrasaTor", "reports"));

        // One POST; done gets the server's verdict (ReportBuilder.Interpret) and its id or reason.
        public static IEnumerator Send(byte[] gzippedBody, Action<ReportBuilder.Outcome, string> done)
        {
            using (var request = new UnityWebRequest(Plugin.ReportUrl, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(gzippedBody);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 30;
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Content-Encoding", "gzip");
                request.SetRequestHeader("User-Agent", "BrasaTor/" + Plugin.VersionText);
                yield return request.SendWebRequest();
                var (outcome, detail) = ReportBuilder.Interpret(
                    request.result == UnityWebRequest.Result.ConnectionError ? 0 : request.responseCode,
                    request.downloadHandler.text);
                done(outcome, detail);
            }
        }

        // The dialog's send: a report that must be retried is queued for the next start, and a crash that is
        // sent (or queued, so on its way) is marked, so it isn't offered again.
        public static IEnumerator Submit(byte[] gzippedBody, CrashInfo crash, Action<ReportBuilder.Outcome, string> done)
        {
            ReportBuilder.Outcome outcome = ReportBuilder.Outcome.Retry;
            string detail = null;
            yield return Send(gzippedBody, (o, d) => { outcome = o; detail = d; });
            if (outcome == ReportBuilder.Outcome.Retry)
            {
                try { Queue.Add(gzippedBody); }
                catch (Exception e) { Plugin.Log.LogWarning($"Couldn't keep the report to send later: {e.Message}"); }
                Plugin.Log.LogInfo($"Report not sent ({detail ?? "no answer"}); it's kept and sent at the next start.");
            }
            else if (outcome == ReportBuilder.Outcome.Sent)
                Plugin.Log.LogInfo($"Report sent (id {detail}).");
            else
                Plugin.Log.LogInfo($"Report not sent: {detail}.");
            if (crash != null && (outcome == ReportBuilder.Outcome.Sent || outcome == ReportBuilder.Outcome.Retry))
                CrashOffer.MarkSent(crash.Id);
            done(outcome, detail);
        }

        // Oldest first; stops at the first that must wait, so the rest keep their order.
        public static IEnumerator RetryQueued()
        {
            var queue = Queue;
            foreach (var path in queue.Pending())
            {
                byte[] body;
                try { body = File.ReadAllBytes(path); }
                catch (Exception e) { Plugin.Log.LogWarning($"Queued report {Path.GetFileName(path)}: {e.Message}"); continue; }
                ReportBuilder.Outcome outcome = ReportBuilder.Outcome.Retry;
                string detail = null;
                yield return Send(body, (o, d) => { outcome = o; detail = d; });
                if (outcome == ReportBuilder.Outcome.Retry || outcome == ReportBuilder.Outcome.RateLimited)
                {
                    Plugin.Log.LogInfo($"Queued report {Path.GetFileName(path)} not sent yet ({detail ?? "no answer"}); trying again next start.");
                    yield break;
                }
                queue.Remove(path);
                Plugin.Log.LogInfo(outcome == ReportBuilder.Outcome.Sent
                    ? $"Queued report sent (id {detail})."
                    : $"Queued report rejected ({detail}); dropped.");
            }
        }
    }
}
