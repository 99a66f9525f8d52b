/*
 * Plays short buy or sell sounds for trade events and sends alert cards to Discord, Slack, email
 * and SMS for several indicator events, all as part of the Indicator18 partial class. A sound
 * request passes through gates for enablement, event age and cooldown, then resolves a file and
 * plays it through the Windows MCI API; a set of default tone WAV files is synthesized once per
 * process. Each alert trigger compares a running event counter with the last count it saw, applies
 * its own interval, builds an AlertCard and hands it to FireAlertHubDiscordSlack. Channel settings
 * come from a JSON file in Documents that is read at most once. HTTP posts are serialized by one
 * semaphore, and a 429 reply sets a per-channel backoff deadline.
 */
namespace Indicator18;

using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TradingPlatform.BusinessLayer;
using Contracts;
using Trading;

public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
{
    /// <summary>
    /// Returns null for every rule, symbol and tick size, so any caller gets no intent object back.
    /// </summary>
    private EmptyMarker ConvertToSignalIntent(RuleEvaluation rule, string symbol, double tickSize)
    {
        return null;
    }

    /// <summary>
    /// Returns false for any intent, including null.
    /// </summary>
    private bool PublishSignalIntent(EmptyMarker intent)
    {
        return false;
    }

    /// <summary>
    /// Returns false for any intent, including null.
    /// </summary>
    private bool ExecuteSignalViaQuantower(EmptyMarker intent)
    {
        return false;
    }

    /// <summary>
    /// Fires an Alert Hub alert once per confluence-zone re-touch.
    /// </summary>
    internal void SendConfluenceZoneAlertIfNew()
    {
        // Both gates run before the counter is read, so touches that happen while the module is
        // off or no channel is configured are picked up on the first call after both pass.
        if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
        if (!LoadAlertHubConfig()) return;

        long touches = ConfluenceZoneTouchCount;
        // Counter-based dedupe: a call fires only when the touch count has grown since the last
        // call. A count that stays the same or goes down sends nothing.
        if (touches <= _alertHubLastSeenZoneTouchCount) return;
        // The last-seen count is stored before the interval check. Touches that land inside the
        // interval are consumed without an alert. For example, if last seen is 4 and the count is
        // now 6 within AlertHubS4MinInterval of the previous send, last seen becomes 6 and nothing
        // is sent.
        _alertHubLastSeenZoneTouchCount = touches;

        DateTime now = DateTime.UtcNow;
        if (now - _lastAlertHubZoneTouchSendTime < AlertHubS4MinInterval) return;
        _lastAlertHubZoneTouchSendTime = now;

        try
        {
            var card = new AlertCard
            {
                Header    = Resources.TextResources.gQ(),
                Footer    = Resources.TextResources.gq(),
                Note      = Resources.TextResources.gR(),
                Timestamp = now,
            };

            // The score is formatted with the bQ() format. An empty or null tag string is replaced
            // by the bk() text so the field is never blank.
            card.AddPair(Resources.TextResources.gr(),
                _klLastTouchZoneScore.ToString(Resources.TextResources.bQ()));
            card.AddPair(Resources.TextResources.gS(),
                string.IsNullOrEmpty(_klLastTouchZoneTags) ? Resources.TextResources.bk() : _klLastTouchZoneTags);

            FireAlertHubDiscordSlack(card, null);   // high-frequency - no screenshot
        }
        catch (Exception)
        {
        }
    }

    # region Audible Trading Sounds

    [InputParameter("Big trade sound", 2289)] public bool BigTradeSoundEnabled = false;
    [InputParameter("Aggression bucket sound", 2290)] public bool AggressionBucketSoundEnabled = false;
    /// <summary>
    /// This cooldown is shared by big-trade and aggression-bucket sounds. Each kind keeps its own
    /// last-play time, so one kind does not hold back the other.
    /// </summary>
    [InputParameter("Sound cooldown (ms)", 2291, 0, 60000, 100, 0)] public int BigTradeSoundCooldownMs = 1500;
    [InputParameter("Sound volume (1-10)", 2292, 1, 10, 1, 0)] public int BigTradeSoundVolume = 7;
    /// <summary>
    /// Last play times, one per sound kind. They are passed by ref into PlayDirectionalSound and
    /// written only after a file path resolves.
    /// </summary>
    private DateTime _lastSoundUtc, _lastClusterSoundUtc;
    /// <summary>
    /// Serializes MCI commands so that only one alias is open at a time.
    /// </summary>
    private readonly object _sndLock = new object();
    /// <summary>
    /// Alias of the device opened by the most recent play, or null. It is read and replaced under
    /// _sndLock.
    /// </summary>
    private string _sndAliasOpen;

    /// <summary>
    /// Windows MCI string interface from winmm.dll. A return of 0 means success, and
    /// PlayDirectionalSound treats any other value on the open step as a failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

    /// <summary>
    /// Big-trade sound: gated by BigTradeSoundEnabled and throttled through _lastSoundUtc.
    /// </summary>
    internal void PlayMarkerSound(int direction, DateTime eventUtc)
        => PlayDirectionalSound(direction, eventUtc, BigTradeSoundEnabled, BigTradeSoundBuyFile, BigTradeSoundSellFile, ref _lastSoundUtc);

    /// <summary>
    /// Aggression-bucket sound: same path as PlayMarkerSound but with its own enable flag, files
    /// and last-play time.
    /// </summary>
    internal void PlayClusterSound(int direction, DateTime eventUtc)
        => PlayDirectionalSound(direction, eventUtc, AggressionBucketSoundEnabled, AggressionBucketSoundBuyFile, AggressionBucketSoundSellFile, ref _lastClusterSoundUtc);

    /// <summary>
    /// A positive direction picks buyFile and a negative one picks sellFile; zero plays nothing. On
    /// success, lastUtc is advanced through the ref so the caller's own field holds the cooldown
    /// start.
    /// </summary>
    private void PlayDirectionalSound(int direction, DateTime eventUtc,
        bool enabled, string buyFile, string sellFile, ref DateTime lastUtc)
    {
        if (_removed) return;
        if (!enabled)        return;
        if (direction == 0)  return;

        // Runs before any gate that could skip the sound, so the default tone files exist even if
        // this call ends up silent.
        EnsureDefaultSoundFiles();

        try
        {
            // Skips events more than 12 s away from the current UTC time in either direction. For
            // example, an event stamped 30 s ago from a history reload stays silent. Any exception
            // here also skips the sound.
            if (Math.Abs((DateTime.UtcNow - eventUtc).TotalSeconds) > 12) return;
        }
        catch
        {
            return;
        }

        int cooldown = Math.Max(0, BigTradeSoundCooldownMs);
        DateTime now = DateTime.UtcNow;
        // With the 1500 ms default, a second event 1000 ms after the last play is dropped. A
        // cooldown of 0 turns the check off. The absolute value makes a last time that lies in the
        // future count as recent too.
        if (cooldown > 0 && Math.Abs((now - lastUtc).TotalMilliseconds) < cooldown)
            return;

        string file = direction > 0 ? buyFile : sellFile;
        if (string.IsNullOrWhiteSpace(file)) return;

        string resolvedPath = ResolveSoundPath(file);
        if (resolvedPath == null) return;
        // The cooldown starts only once a file has been found, so a missing file does not silence
        // later events.
        lastUtc = now;

        int clampedVol = Math.Max(1, Math.Min(10, BigTradeSoundVolume));
        // Maps volume 1..10 onto 100..1000. The default of 7 gives 700, and an out-of-range value
        // of 15 is clamped to 10, giving 1000.
        int mciVol = clampedVol * 100;

        try
        {
            lock (_sndLock)
            {
                // An alias left by an earlier play gets a command naming it and is then forgotten
                // even if that command throws, so a new play never runs into an alias still held.
                if (_sndAliasOpen != null)
                {
                    try { mciSendString(Resources.TextResources.gs() + _sndAliasOpen, null, 0, IntPtr.Zero); }
                    catch { }
                    _sndAliasOpen = null;
                }
                // Interlocked.Increment on the shared sequence gives every play a fresh alias
                // name.
                string alias = Resources.TextResources.gT() + Interlocked.Increment(ref _sndAliasSeq);
                // If the open command returns non-zero, the method leaves without recording an
                // alias, and no volume or play command is sent.
                if (mciSendString(Resources.TextResources.gt() + resolvedPath + Resources.TextResources.gU() + alias,
                        null, 0, IntPtr.Zero) != 0)
                    return;
                _sndAliasOpen = alias;
                // Volume: best-effort; some audio backends lack this command.
                try { mciSendString(Resources.TextResources.gu() + alias + Resources.TextResources.gV() + mciVol, null, 0, IntPtr.Zero); } catch { }
                // The play command's result is not checked. The alias stays recorded until the
                // next play.
                mciSendString(Resources.TextResources.gv() + alias + Resources.TextResources.gW(), null, 0, IntPtr.Zero);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The static flag is set before any file is written, so generation is attempted once per
    /// process. A failure is not retried until the process restarts.
    /// </summary>
    private static void EnsureDefaultSoundFiles()
    {
        if (_soundDefaultsEnsured) return;
        _soundDefaultsEnsured = true;
        try
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Resources.TextResources.DataFolderName(), Resources.TextResources.gw());
            // Files land in the same folder that ResolveSoundPath searches for names that are not
            // found as given.
            Directory.CreateDirectory(root);

            // Note frequencies in Hz. There are two single-note tones, one at 320 ms and one at
            // 340 ms, plus a rising and a falling three-note arpeggio at 160 ms per note.
            const double C5 = 523.25, E5 = 659.26, G5 = 783.99, G4 = 392.00;
            // Each file is written in its own try, so one failed write does not stop the others.
            // FileMode.Create overwrites existing files on every first call.
            try { WriteToneWav(Path.Combine(root, Resources.TextResources.gX()), new[] { C5 },           320); } catch { }
            try { WriteToneWav(Path.Combine(root, Resources.TextResources.gx()), new[] { G4 },           340); } catch { }
            try { WriteToneWav(Path.Combine(root, Resources.TextResources.gY()), new[] { C5, E5, G5 },   160); } catch { }
            try { WriteToneWav(Path.Combine(root, Resources.TextResources.gy()), new[] { G5, E5, C5 },   160); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Synthesizes a mono 16-bit 44.1 kHz PCM WAV from a note sequence. Each note is additive
    /// harmonics shaped by decay, attack and release envelopes. The whole buffer is normalized to a
    /// 30000 peak before it is written.
    /// </summary>
    private static void WriteToneWav(string path, double[] notes, int msPerNote)
    {
        const int sr = 44100;
        // The long cast avoids int overflow in sr*msPerNote. For 160 ms this gives 44100*160/1000
        // = 7056 samples.
        int nSamples  = (int)((long)sr * msPerNote / 1000);
        int gapSamples = (notes.Length > 1) ? 793 : 0;   // ~18 ms break between notes
        // Gaps go only between notes. Three 160 ms notes take 3*7056 + 2*793 = 22754 samples.
        int total = notes.Length * nSamples + (notes.Length - 1) * gapSamples;

        // Piano timbre: fundamental + octave + 2nd octave partial.
        double[] harmonics    = { 1.0, 2.0, 4.0 };
        // The weights sum to 1.19 (harmSum), which divides the mix so the harmonic sum peaks near
        // 1 before envelopes are applied.
        double[] harmAmps     = { 1.0, 0.16, 0.03 };
        double harmSum = 0;
        foreach (double a in harmAmps) harmSum += a;

        // The attack spans 12 ms (529.2 samples) and the release spans 10 ms (441 samples).
        double attackMaxSamples = (double)sr * 0.012;
        double relMaxSamples = (double)sr * 0.010;
        // The decay constant is half the note length, so a 160 ms note has tau 0.08 s and falls to
        // e^-2, about 13.5%, by its end.
        double decayTau   = nSamples / (double)sr * 0.50;

        // The new array starts at zero, and gap samples are never written, so they stay silent.
        var raw  = new double[total];
        double maxAbs = 0;
        int idx  = 0;

        for (int n = 0; n < notes.Length; n++)
        {
            double f = notes[n];
            for (int i = 0; i < nSamples; i++)
            {
                double t = (double)i / sr;
                double env    = Math.Exp(-t / decayTau);
                // Raised-cosine fade-in: 0 at i = 0 and 1 from sample 529 onward.
                double attack = 0.5 * (1.0 - Math.Cos(Math.PI * Math.Min(1.0, i / attackMaxSamples)));
                // Linear fade-out over the last 441 samples. The final sample (i = nSamples-1)
                // gets 1/441.
                double rel    = Math.Min(1.0, (nSamples - i) / relMaxSamples);
                double h      = 0;
                for (int k = 0; k < harmonics.Length; k++)
                    h += harmAmps[k] * Math.Sin(2 * Math.PI * f * harmonics[k] * t);
                double v = h / harmSum * env * attack * rel;
                raw[idx + i] = v;
                double av = v < 0 ? -v : v;
                if (av > maxAbs) maxAbs = av;
            }
            // Skips past the gap after each note. The last advance points past the buffer, but the
            // loop ends before it is used.
            idx += nSamples + gapSamples;
        }

        // Scales the loudest sample to 30000. An all-silent buffer keeps scale 1 to avoid dividing
        // by zero.
        double scale = maxAbs > 0 ? 30000.0 / maxAbs : 1.0;
        int dataBytes = total * 2;
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var w  = new BinaryWriter(fs);
        w.Write(Encoding.ASCII.GetBytes(Resources.TextResources.gZ()));
        // The RIFF size counts everything after this field: 36 header bytes plus the sample data.
        // For 22754 samples that is 36 + 45508.
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes(Resources.TextResources.gz()));
        w.Write(Encoding.ASCII.GetBytes(Resources.TextResources.HA()));
        // Format chunk: size 16, PCM format 1, one channel.
        w.Write((int)16); w.Write((short)1); w.Write((short)1);
        // 44100 Hz sample rate. The byte rate is 44100 * 2 bytes per frame = 88200.
        w.Write((int)44100); w.Write((int)88200);
        // Block align 2 (one 16-bit channel) and 16 bits per sample.
        w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes(Resources.TextResources.Ha()));
        w.Write(dataBytes);
        for (int i = 0; i < total; i++)
        {
            int v = (int)(raw[i] * scale);
            // Bounds each sample to the signed 16-bit range before the short cast.
            if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
            w.Write((short)v);
        }
    }

    /// <summary>
    /// Returns the path as given if it exists. Otherwise it returns the same name under the
    /// user-profile sound folder if that exists. It returns null when neither is found or when any
    /// file-system call throws.
    /// </summary>
    private static string ResolveSoundPath(string file)
    {
        try
        {
            if (File.Exists(file)) return file;

            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string p = Path.Combine(baseDir, Resources.TextResources.DataFolderName(), Resources.TextResources.gw(), file);
            if (File.Exists(p)) return p;
        }
        catch { }

        return null;
    }

    # endregion

    # region Alert Hub

    // ---------------------------------------------------------------------------
    //  Multi-Channel Alert System - Discord · Slack · Email · SMS
    // ---------------------------------------------------------------------------

    [InputParameter("Alert Hub enabled", 2293)] public bool AlertHubEnabled = false;
    [InputParameter("Alert Hub: attach chart screenshot", 2294)] public bool AlertHubScreenshotEnabled = false;
    /// <summary>
    /// Discord and Slack treat this as at least 1 s. Email and SMS use the larger of this and
    /// MicroLogHeartbeatIntervalSec.
    /// </summary>
    [InputParameter("Alert Hub: min seconds between sends", 2295, 1, 3600, 1, 0)] public int AlertHubThrottleSec = 5;
    [InputParameter("Alert Hub: send test", 2296)] public bool AlertHubSendTest = false;
    [InputParameter("Alert Hub: API key", 2297)] public string AlertHubApiKey = string.Empty;
    /// <summary>
    /// Embed accent colors written as plain decimal integers into the Discord JSON.
    /// </summary>
    private const int AlertHubColorCritical = 15158332, AlertHubColorWarning = 15105570, AlertHubColorTest = 3066993;
    /// <summary>
    /// One permit: every Discord, Slack and Twilio post waits here, so only one HTTP request is in
    /// flight at a time across all channels.
    /// </summary>
    private readonly SemaphoreSlim alertHubSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// alertHubConfigLoaded is set on the first LoadAlertHubConfig call, after which the file is
    /// not read again.
    /// </summary>
    private bool alertHubConfigLoaded, alertHubDiscordWebhookUrlDiscovered, alertHubSlackWebhookUrlDiscovered, alertHubTwilioWebhookUrlDiscovered;
    private string alertHubDiscordWebhookUrl, alertHubSlackWebhookUrl, alertHubEmailSmtpServer, alertHubEmailUsername, alertHubEmailPassword, alertHubEmailToAddress;
    private string alertHubTwilioSid, alertHubTwilioAuthToken, alertHubTwilioFromNumber, alertHubTwilioToNumber, alertHubDiscordAvatarUrl, alertHubScreenshotMessageText;
    /// <summary>
    /// Used when the config has no readable port. It is overwritten by every successful load.
    /// </summary>
    private int alertHubEmailSmtpPort = 587;
    /// <summary>
    /// Deadlines set by 429 replies. The default DateTime.MinValue leaves a channel unblocked until
    /// a 429 arrives.
    /// </summary>
    private DateTime alertHubDiscordBackoffUntilUtc, alertHubSlackBackoffUntilUtc, alertHubTwilioBlockedUntilUtc;
    private DateTime lastAlertHubDiscordSendTime, lastAlertHubSlackSendTime, lastAlertHubEmailSendTime, lastAlertHubSmsSendTime;
    /// <summary>
    /// Last send time of each alert kind, used by the matching trigger's interval check.
    /// </summary>
    private DateTime _lastAlertHubZoneTouchSendTime, lastAlertHubDriftAlertSendTime, lastAlertHubSltpAlertSendTime, lastAlertHubBucketAlertSendTime, lastAlertHubConflictAlertSendTime;
    private DateTime lastAlertHubStackedAlertSendTime, lastAlertHubSurgeAlertSendTime, lastAlertHubLiquidityRunAlertSendTime, lastAlertHubDeltaPartAlertSendTime;
    private DateTime lastAlertHubTrappedAlertSendTime, lastAlertHubDeltaFlipAlertSendTime, lastAlertHubUnfinishedAlertSendTime;
    /// <summary>
    /// Event counts already seen by each trigger. An alert fires only when the source count has
    /// grown past these.
    /// </summary>
    private long _alertHubLastSeenZoneTouchCount, alertHubLastSeenConflictCount;
    private int alertHubLastSeenDriftCount, alertHubLastSeenSltpAlertCount, alertHubLastSeenBucketCount, alertHubLastSeenStackedCount, alertHubLastSeenSurgeCount;
    private int alertHubLastSeenLiquidityRunCount, alertHubLastSeenDeltaPartCount, alertHubLastSeenTrappedCount, alertHubLastSeenDeltaFlipCount, alertHubLastSeenUnfinishedCount;
    /// <summary>
    /// Score and tags of the most recent zone touch, copied into the confluence alert card.
    /// </summary>
    internal double _klLastTouchZoneScore;
    internal string _klLastTouchZoneTags;

    /// <summary>
    /// Blocked only while the current UTC time is before the deadline. The second argument plays no
    /// part in the result.
    /// </summary>
    private static bool IsAlertHubChannelBlocked(DateTime blockedUntilUtc, bool autoDiscoveryAttempted) => DateTime.UtcNow < blockedUntilUtc;

    // Alert Hub event cards go out through the channel senders below; each sender reads its own
    // configured URL or credentials, which are the values the callers pass.
    private Task AlertHubSendDiscordAsync(string url, AlertCard card, string avatarUrl, Lazy<byte[]> screenshot, string messageText)
        => SendDiscordCardAsync(card, screenshot);

    /// <summary>
    /// The url argument is not read. The Slack card goes out through SendSlackCardAsync.
    /// </summary>
    private Task AlertHubSendSlackAsync(string url, AlertCard card) => SendSlackCardAsync(card);

    /// <summary>
    /// The subject uses the chart symbol's name, or an empty string when no symbol is set.
    /// </summary>
    private void AlertHubSendEmail(string body, Lazy<byte[]> screenshot) => SendEmailSmtp(body, Symbol?.Name ?? string.Empty, screenshot);

    /// <summary>
    /// Only the message is forwarded. The credential and number arguments are not read here.
    /// </summary>
    private Task AlertHubSendSmsAsync(string sid, string authToken, string fromNumber, string toNumber, string message)
        => SendSmsAsync(message);

    // The chart for one alert, handed to every channel that takes it: rendered once, by the first
    // channel that sends, after its own interval check.
    private Lazy<byte[]> AlertHubScreenshot() => AlertHubScreenshotEnabled ? new Lazy<byte[]>(() => CandleChartRenderer.RenderIndicatorChart(this)) : null;

    /// <summary>
    /// Posts a JSON body (or, for a body that is not JSON, a form body) to a configured URL, one
    /// send at a time. A 429 answer hands the Retry-After deadline to onBackoff. An unset or
    /// template URL sends nothing.
    /// </summary>
    private async Task DispatchViaRequestAsync<T>(string url, string json, SemaphoreSlim semaphore, Action<DateTime> onBackoff,
        string basicAuthUser = null, string basicAuthPass = null)
    {
        // IsValid rejects null, empty and any text containing the hh() marker, so an unset URL
        // leaves without a request and without taking the semaphore.
        if (!IsValid(url) || json == null) return;
        // The content type follows the first non-blank character. The Twilio body starting with
        // "From=" is sent as a form body, while card and content JSON starting with '{' is sent
        // with the e() media type.
        bool isJson = json.TrimStart().StartsWith("{", StringComparison.Ordinal);
        var content = new StringContent(json, Encoding.UTF8, isJson ? Resources.TextResources.e() : "application/x-www-form-urlencoded");
        await PostAlertHubAsync(url, content, semaphore, onBackoff, basicAuthUser, basicAuthPass).ConfigureAwait(false);
    }

    /// <summary>Posts the payload JSON with the screenshot as a file part (multipart form data).</summary>
    private async Task DispatchViaFileRequestAsync<T>(string url, string embedJson, byte[] screenshotBytes, SemaphoreSlim semaphore, Action<DateTime> onBackoff)
    {
        // Unlike DispatchViaRequestAsync, a null embedJson is not checked here.
        if (!IsValid(url)) return;
        var content = new MultipartFormDataContent();
        content.Add(new StringContent(embedJson, Encoding.UTF8, Resources.TextResources.e()), Resources.TextResources.BCV());
        // When the screenshot is null or empty, the multipart body carries only the JSON part.
        if (screenshotBytes != null && screenshotBytes.Length != 0)
        {
            var image = new ByteArrayContent(screenshotBytes);
            image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Resources.TextResources.he());
            content.Add(image, Resources.TextResources.BCv(), Resources.TextResources.hE());
        }
        await PostAlertHubAsync(url, content, semaphore, onBackoff, null, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts while holding the semaphore. The finally block releases it even when SendAsync throws,
    /// and that exception then reaches the caller. Only a 429 status is acted on; any other
    /// response is ignored.
    /// </summary>
    private static async Task PostAlertHubAsync(string url, HttpContent content, SemaphoreSlim semaphore, Action<DateTime> onBackoff, string user, string pass)
    {
        await semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            // When a user is given, the authorization value is the Base64 of the UTF-8 user, an
            // aS() separator and the password.
            if (user != null)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Resources.TextResources.BcA(),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + Resources.TextResources.aS() + pass)));
            using var response = await alertHubHttp.SendAsync(request).ConfigureAwait(false);
            if ((int)response.StatusCode == 429) onBackoff?.Invoke(ComputeAlertHubBackoffUntil(response));
        }
        finally { semaphore.Release(); }
    }

    /// <summary>Minimum cooldown between consecutive Discord alerts (minimum = 1 sec).</summary>
    private TimeSpan AlertHubDiscordMinInterval => TimeSpan.FromSeconds(Math.Max(1, AlertHubThrottleSec));
    /// <summary>Minimum cooldown between consecutive Slack alerts (minimum = 1 sec).</summary>
    private TimeSpan AlertHubSlackMinInterval   => TimeSpan.FromSeconds(Math.Max(1, AlertHubThrottleSec));
    /// <summary>Minimum cooldown between consecutive Email alerts.</summary>
    private TimeSpan AlertHubEmailMinInterval   => TimeSpan.FromSeconds(Math.Max(MicroLogHeartbeatIntervalSec, AlertHubThrottleSec));
    /// <summary>Minimum cooldown between consecutive SMS alerts.</summary>
    private TimeSpan AlertHubSmsMinInterval     => TimeSpan.FromSeconds(Math.Max(MicroLogHeartbeatIntervalSec, AlertHubThrottleSec));

    /// <summary>
    /// Derives a backoff deadline from a rate-limit response's Retry-After header,
    /// starting from <see cref="ModeInactiveThreshold"/> and clamped to 1..300 s.
    /// </summary>
    private static DateTime ComputeAlertHubBackoffUntil(HttpResponseMessage response)
    {
        // ModeInactiveThreshold is the fallback when there is no Retry-After header or it cannot
        // be read.
        double backoffSec = ModeInactiveThreshold;
        try
        {
            var retryAfter = response?.Headers?.RetryAfter;
            if (retryAfter != null && retryAfter.Delta.HasValue)
            {
                backoffSec = retryAfter.Delta.Value.TotalSeconds;
            }
            else if (retryAfter != null && retryAfter.Date.HasValue)
            {
                // A date already in the past gives a negative value, which the floor below turns
                // into 1 s.
                backoffSec = (retryAfter.Date.Value.UtcDateTime - DateTime.UtcNow).TotalSeconds;
            }
        }
        catch { }
        // Retry-After of 120 s gives 120 s, 900 s is cut to 300 s, and 0 s is raised to 1 s.
        if (backoffSec < 1.0)   backoffSec = 1.0;   // floor
        if (backoffSec > 300.0) backoffSec = 300.0; // ceiling
        return DateTime.UtcNow.AddSeconds(backoffSec);
    }

    /// <summary>
    /// Builds the Discord payload by joining fixed resource fragments with escaped card values. The
    /// note block is added only when the note is non-empty, the fields array only when the card has
    /// entries, and the image fragment only when hasImage is true.
    /// </summary>
    private string BuildDiscordEmbedJson(AlertCard card, bool hasImage)
    {
        // DOM_TAPE_N is only the builder's starting capacity. Longer payloads grow it.
        var sb = new System.Text.StringBuilder(DOM_TAPE_N);
        sb.Append(Resources.TextResources.HB());
        sb.Append(Resources.TextResources.Hb()); sb.Append(EscapeJsonString(card.Header)); sb.Append(Resources.TextResources.HC());
        // The color is appended as a raw integer followed by a comma, so each fragment after it
        // has to continue the same JSON object.
        sb.Append(Resources.TextResources.Hc()); sb.Append(card.AccentColor); sb.Append(',');
        if (!string.IsNullOrEmpty(card.Note)) { sb.Append(Resources.TextResources.HD()); sb.Append(EscapeJsonString(card.Note)); sb.Append(Resources.TextResources.HC()); }

        // Fields as an embed fields array
        if (card.Entries.Count > 0)
        {
            sb.Append(Resources.TextResources.Hd());
            // At most 25 entries are written, which is Discord's per-embed field limit. Any
            // further entries are left out.
            for (int i = 0; i < card.Entries.Count && i < 25; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Resources.TextResources.HE()); sb.Append(EscapeJsonString(card.Entries[i].Item1)); sb.Append(Resources.TextResources.He()); sb.Append(EscapeJsonString(card.Entries[i].Item2)); sb.Append(Resources.TextResources.HF());
            }
            sb.Append(Resources.TextResources.Hf());
        }

        // Adds the image reference only when the caller will also attach the screenshot as a file
        // part.
        if (hasImage) sb.Append(Resources.TextResources.HG());

        sb.Append(Resources.TextResources.Hg()); sb.Append(EscapeJsonString(Resources.TextResources.HH())); sb.Append(Resources.TextResources.I()); sb.Append(EscapeJsonString(card.Footer)); sb.Append(Resources.TextResources.Hh());

        // The timestamp is formatted with InvariantCulture so digits and separators do not depend
        // on the machine's locale.
        sb.Append(Resources.TextResources.HI()); sb.Append(card.Timestamp.ToString(Resources.TextResources.Hi(), CultureInfo.InvariantCulture)); sb.Append('"');
        sb.Append(Resources.TextResources.HJ());
        return sb.ToString();
    }

    /// <summary>
    /// Builds Slack blocks JSON: a header block, a section with the header text and up to 10
    /// fields, an optional note section, and a closing context block with the footer and timestamp.
    /// </summary>
    private string BuildSlackBlocksJson(AlertCard card)
    {
        var sb = new System.Text.StringBuilder(DOM_TAPE_N);

        // Header block
        sb.Append(Resources.TextResources.Hj()); sb.Append(EscapeJsonString(card.Header + Resources.TextResources.HK())); sb.Append(Resources.TextResources.HC());

        // Section block text
        sb.Append(Resources.TextResources.Hk());
        // The section repeats the header text without the HK() suffix that the header block adds.
        sb.Append(Resources.TextResources.HL()); sb.Append(EscapeJsonString(card.Header)); sb.Append(Resources.TextResources.Hl());

        // Fields as Slack fields array (up to 10 per section)
        if (card.Entries.Count > 0)
        {
            sb.Append(Resources.TextResources.HM());
            // Caps the fields at 10. Later entries are not sent to Slack.
            for (int i = 0; i < card.Entries.Count && i < 10; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Resources.TextResources.Hm()); sb.Append(EscapeJsonString(card.Entries[i].Item1)); sb.Append(Resources.TextResources.HN()); sb.Append(EscapeJsonString(card.Entries[i].Item2)); sb.Append(Resources.TextResources.Hn());
            }
            sb.Append(Resources.TextResources.HO());
        }

        // Description section
        if (!string.IsNullOrEmpty(card.Note))
        {
            sb.Append(Resources.TextResources.Ho()); sb.Append(EscapeJsonString(card.Note)); sb.Append(Resources.TextResources.HP());
        }

        // Divider + context
        sb.Append(Resources.TextResources.Hp()); sb.Append(EscapeJsonString(Resources.TextResources.HH())); sb.Append(Resources.TextResources.I()); sb.Append(EscapeJsonString(card.Footer)); sb.Append(Resources.TextResources.aB()); sb.Append(card.Timestamp.ToString(Resources.TextResources.HQ(), CultureInfo.InvariantCulture)); sb.Append(Resources.TextResources.Hq());
        sb.Append(Resources.TextResources.HO());

        return sb.ToString();
    }

    /// <summary>
    /// Loads the Alert Hub configuration file from the Documents folder, writing a template on first use.
    /// Returns true if at least one channel has a usable (non-placeholder) value.
    /// </summary>
    private bool LoadAlertHubConfig()
    {
        // After the first call the file is not read again. Later calls re-check the cached values,
        // so edits to the file take effect only in a new instance.
        if (alertHubConfigLoaded) return AlertHubAnyChannelValid();
        // The flag is set before any I/O, so a missing file or an exception gives one false result
        // and no retry in this instance.
        alertHubConfigLoaded = true;

        try
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string configPath = Path.Combine(documents, Resources.TextResources.HR(), Resources.TextResources.Hr());

            if (!File.Exists(configPath))
            {
                string dir = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Writes the HS() template and returns false, so alerts stay off on this first
                // run.
                File.WriteAllText(configPath, Resources.TextResources.HS(), Encoding.UTF8);
                return false;
            }

            string json = File.ReadAllText(configPath, Encoding.UTF8);
            alertHubDiscordWebhookUrl = ExtractAlertHubJsonValue(json, Resources.TextResources.Hs(), Resources.TextResources.HT());
            alertHubSlackWebhookUrl   = ExtractAlertHubJsonValue(json, Resources.TextResources.Ht(), Resources.TextResources.HT());
            alertHubEmailSmtpServer   = ExtractAlertHubJsonValue(json, Resources.TextResources.HU(), Resources.TextResources.Hu());
            // Falls back to 587 when the port key is missing or not an unquoted integer.
            alertHubEmailSmtpPort     = ExtractAlertHubJsonInt(json, Resources.TextResources.HU(), Resources.TextResources.HV(), 587);
            alertHubEmailUsername     = ExtractAlertHubJsonValue(json, Resources.TextResources.HU(), Resources.TextResources.Hv());
            alertHubEmailPassword     = ExtractAlertHubJsonValue(json, Resources.TextResources.HU(), Resources.TextResources.HW());
            alertHubEmailToAddress    = ExtractAlertHubJsonValue(json, Resources.TextResources.HU(), Resources.TextResources.Hw());
            alertHubTwilioSid         = ExtractAlertHubJsonValue(json, Resources.TextResources.HX(), Resources.TextResources.Hx());
            alertHubTwilioAuthToken   = ExtractAlertHubJsonValue(json, Resources.TextResources.HX(), Resources.TextResources.HY());
            alertHubTwilioFromNumber  = ExtractAlertHubJsonValue(json, Resources.TextResources.HX(), Resources.TextResources.Hy());
            alertHubTwilioToNumber    = ExtractAlertHubJsonValue(json, Resources.TextResources.HX(), Resources.TextResources.HZ());
            return AlertHubAnyChannelValid();
        }
        catch
        {
            // Fields assigned before the exception keep their new values. They are read again by
            // AlertHubAnyChannelValid on later calls.
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    //  Discord Async Delivery
    // ---------------------------------------------------------------------------

    private async Task SendDiscordWebhookAsync(AlertCard card, bool captureScreenshot)
    {
        // While a 429 backoff is active the card is dropped, not queued.
        if (IsAlertHubChannelBlocked(alertHubDiscordBackoffUntilUtc, autoDiscoveryAttempted: alertHubDiscordWebhookUrlDiscovered)) return;

        string embedJson = BuildDiscordEmbedJson(card, captureScreenshot);

        // The chart is rendered synchronously on the calling thread before the upload.
        if (captureScreenshot)
        {
            try
            {
                byte[] screenshotBytes = CandleChartRenderer.RenderIndicatorChart(this);
                await DispatchViaFileRequestAsync<ulong>(
                    url: alertHubDiscordWebhookUrl,
                    embedJson: embedJson,
                    screenshotBytes: screenshotBytes,
                    semaphore: alertHubSemaphore,
                    onBackoff: backoffUntil => alertHubDiscordBackoffUntilUtc = backoffUntil).ConfigureAwait(true);
                // Returns after the multipart post. If rendering or posting throws, control falls
                // through and the same embed is sent again as plain JSON.
                return;
            }
            catch (Exception)
            {
            }
        }

        await DispatchViaRequestAsync<ulong>(
            url: alertHubDiscordWebhookUrl,
            json: embedJson,
            semaphore: alertHubSemaphore,
            onBackoff: backoffUntil => alertHubDiscordBackoffUntilUtc = backoffUntil).ConfigureAwait(true);
    }

    /// <summary>
    /// Text-only Discord post. The content is escaped and wrapped as {"content":"..."}, with the
    /// same screenshot attempt and plain fallback as the card overload.
    /// </summary>
    private async Task SendDiscordWebhookAsync(string content, bool captureScreenshot)
    {
        if (IsAlertHubChannelBlocked(alertHubDiscordBackoffUntilUtc, autoDiscoveryAttempted: alertHubDiscordWebhookUrlDiscovered)) return;

        string safeContent = EscapeDiscordContent(content);
        string json = "{\"content\":\"" + safeContent + "\"}";

        if (captureScreenshot)
        {
            try
            {
                byte[] screenshotBytes = CandleChartRenderer.RenderIndicatorChart(this);
                await DispatchViaFileRequestAsync<ulong>(
                    url: alertHubDiscordWebhookUrl,
                    embedJson: json,
                    screenshotBytes: screenshotBytes,
                    semaphore: alertHubSemaphore,
                    onBackoff: backoffUntil => alertHubDiscordBackoffUntilUtc = backoffUntil).ConfigureAwait(true);
                return;
            }
            catch (Exception)
            {
            }
        }

        await DispatchViaRequestAsync<ulong>(
            url: alertHubDiscordWebhookUrl,
            json: json,
            semaphore: alertHubSemaphore,
            onBackoff: backoffUntil => alertHubDiscordBackoffUntilUtc = backoffUntil).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the plain alert text. Four primary rule ids select the ha() header, three secondary
    /// ids select hA(), and every other rule gets Hz(). It then joins symbol, rule name, score, and
    /// a shifted and a UTC time using hB() separators.
    /// </summary>
    private string FormatAlertHubMessage(RuleEvaluation rule, string symbol)
    {
        RuleId ruleId = rule.GetRuleId();
        bool isPrimary = ruleId == RuleId.PrimaryOne || ruleId == RuleId.PrimaryTwo
                      || ruleId == RuleId.PrimaryThree || ruleId == RuleId.PrimaryFour;
        bool isSecondary = ruleId == RuleId.SecondaryOne || ruleId == RuleId.SecondaryTwo
                        || ruleId == RuleId.SecondaryThree;
        string header = isPrimary ? Resources.TextResources.ha()
                      : isSecondary ? Resources.TextResources.hA()
                      : Resources.TextResources.Hz();
        string ruleName = ruleId.ToString();
        double score = rule.GetScore();
        // The shifted time is UTC plus 9 hours, formatted like the UTC time. 12:00 UTC shows as
        // 21:00 here.
        string shiftedTime = DateTime.UtcNow.AddHours(9).ToString(Resources.TextResources.cv());
        string utcTime = DateTime.UtcNow.ToString(Resources.TextResources.cv());

        return header + Resources.TextResources.cA() + symbol + Resources.TextResources.I() + ruleName + Resources.TextResources.hB()
             + Resources.TextResources.hb() + score.ToString(Resources.TextResources.bQ()) + Resources.TextResources.hB()
             + Resources.TextResources.hC() + shiftedTime + Resources.TextResources.hc() + utcTime + Resources.TextResources.hB()
             + Resources.TextResources.hD() + Resources.TextResources.HH();
    }

    // ---------------------------------------------------------------------------
    //  Slack Async Delivery
    // ---------------------------------------------------------------------------

    private async Task SendSlackWebhookAsync(AlertCard card)
    {
        // While backoff is active the card is dropped.
        if (IsAlertHubChannelBlocked(alertHubSlackBackoffUntilUtc, autoDiscoveryAttempted: alertHubSlackWebhookUrlDiscovered)) return;

        string blocksJson = BuildSlackBlocksJson(card);

        await DispatchViaRequestAsync<ulong>(
            url: alertHubSlackWebhookUrl,
            json: blocksJson,
            semaphore: alertHubSemaphore,
            onBackoff: backoffUntil => alertHubSlackBackoffUntilUtc = backoffUntil).ConfigureAwait(true);
    }

    /// <summary>
    /// Text-only Slack post. It uses the same escaping as Discord and is wrapped as {"text":"..."}.
    /// </summary>
    private async Task SendSlackWebhookAsync(string content)
    {
        if (IsAlertHubChannelBlocked(alertHubSlackBackoffUntilUtc, autoDiscoveryAttempted: alertHubSlackWebhookUrlDiscovered)) return;

        string safeContent = EscapeDiscordContent(content);
        string json = "{\"text\":\"" + safeContent + "\"}";

        await DispatchViaRequestAsync<ulong>(
            url: alertHubSlackWebhookUrl,
            json: json,
            semaphore: alertHubSemaphore,
            onBackoff: backoffUntil => alertHubSlackBackoffUntilUtc = backoffUntil).ConfigureAwait(true);
    }

    // ---------------------------------------------------------------------------
    //  SMTP Email Delivery
    // ---------------------------------------------------------------------------

    private void SendEmailSmtp(string content, string symbol, Lazy<byte[]> screenshot)
    {
        // The interval stamp is updated before the configuration check, so a call with email
        // unconfigured still starts a new interval.
        DateTime now = DateTime.UtcNow;
        if (now - lastAlertHubEmailSendTime < AlertHubEmailMinInterval) return;
        lastAlertHubEmailSendTime = now;
        if (!IsValid(alertHubEmailSmtpServer) || !IsValid(alertHubEmailUsername)
            || !IsValid(alertHubEmailToAddress)) return;

        try
        {
            using var mail = new MailMessage();
            mail.From = new MailAddress(alertHubEmailUsername);
            mail.To.Add(new MailAddress(alertHubEmailToAddress));
            mail.Subject = Resources.TextResources.hd() + symbol;
            // Replaces each hB() sequence with GR(), the reverse of the substitution
            // EscapeJsonString makes, before the text goes into a plain-text body.
            mail.Body = content.Replace(Resources.TextResources.hB(), Resources.TextResources.GR());
            mail.IsBodyHtml = false;
            if (screenshot != null)
            {
                try
                {
                    // Reading Value renders the chart the first time it is read. Later channels
                    // reuse those bytes. A render failure only drops the attachment.
                    byte[] screenshotBytes = screenshot.Value;
                    if (screenshotBytes != null && screenshotBytes.Length > 0)
                    {
                        var ms = new MemoryStream(screenshotBytes);
                        var attachment = new Attachment(ms, Resources.TextResources.hE(), Resources.TextResources.he());
                        mail.Attachments.Add(attachment);
                    }
                }
                catch (Exception)
                {
                }
            }

            // Send is synchronous and can block for up to the 15 s timeout set below. Callers that
            // must not wait run this on a Task.Run thread.
            using var client = new SmtpClient(alertHubEmailSmtpServer,
                                                  alertHubEmailSmtpPort);
            client.EnableSsl               = true;
            client.UseDefaultCredentials   = false;
            client.Credentials             = new System.Net.NetworkCredential(
                                                  alertHubEmailUsername,
                                                  alertHubEmailPassword ?? Resources.TextResources.DefaultSymbolName());
            client.Timeout                 = 15_000;
            client.Send(mail);
        }
        catch (Exception)
        {
        }
    }

    // ---------------------------------------------------------------------------
    //  SMS Delivery via Twilio REST API
    // ---------------------------------------------------------------------------

    private async Task SendTwilioSmsAsync(string content)
    {
        // While a 429 block is active the SMS is dropped.
        if (IsAlertHubChannelBlocked(alertHubTwilioBlockedUntilUtc, autoDiscoveryAttempted: alertHubTwilioWebhookUrlDiscovered)) return;

        string sms = content;
        // Keeps messages within 155 characters. A 200-character text becomes its first 152
        // characters plus "...", which is 155 in total.
        if (sms.Length > 155) sms = sms.Substring(0, 152) + "...";

        string twilioUrl = "https://api.twilio.com/2010-04-01/Accounts/" + alertHubTwilioSid + "/Messages.json";

        // Each value is URL-encoded into a form body. Because it does not start with '{',
        // DispatchViaRequestAsync sends it with the form content type.
        string postContent = $"From={Uri.EscapeDataString(alertHubTwilioFromNumber)}"
                            + $"&To={Uri.EscapeDataString(alertHubTwilioToNumber)}"
                            + $"&Body={Uri.EscapeDataString(sms)}";

        // The account SID and auth token go into the authorization header built by
        // PostAlertHubAsync.
        await DispatchViaRequestAsync<ulong>(
            url: twilioUrl,
            json: postContent,
            semaphore: alertHubSemaphore,
            onBackoff: backoffUntil => alertHubTwilioBlockedUntilUtc = backoffUntil,
            basicAuthUser: alertHubTwilioSid,
            basicAuthPass: alertHubTwilioAuthToken).ConfigureAwait(true);
    }

    // ---------------------------------------------------------------------------
    //  Configuration & Helpers
    // ---------------------------------------------------------------------------

    private string ExtractAlertHubJsonValue(string json, string section, string key)
    {
        // A lightweight scan instead of a JSON parser. It finds the section name, then the key
        // searching onward from the section to the end of the text, then the next colon, and
        // returns the text between the next two '"' characters. Escaped quotes inside a value are
        // not handled.
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            return null;

        try
        {
            // Names are wrapped in hF() on both sides and matched without regard to case.
            int sStart = json.IndexOf(Resources.TextResources.hF() + section + Resources.TextResources.hF(), StringComparison.OrdinalIgnoreCase);
            if (sStart < 0) return null;

            int kStart = json.IndexOf(Resources.TextResources.hF() + key + Resources.TextResources.hF(), sStart, StringComparison.OrdinalIgnoreCase);
            if (kStart < 0) return null;

            int valStartQuote = json.IndexOf(':', kStart);
            if (valStartQuote < 0) return null;

            int startIdx = json.IndexOf('"', valStartQuote + 1);
            if (startIdx < 0) return null;

            int endIdx = json.IndexOf('"', startIdx + 1);
            if (endIdx < 0) return null;

            // The value between the opening and closing quotes, with no unescaping applied.
            return json.Substring(startIdx + 1, endIdx - startIdx - 1);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads an integer configuration value (e.g. SMTP port) from the Alert Hub JSON payload.
    /// </summary>
    private int ExtractAlertHubJsonInt(string json, string section, string key, int defaultValue)
    {
        // Uses the same section, key and colon search as ExtractAlertHubJsonValue, but reads an
        // unquoted number.
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(section) || string.IsNullOrEmpty(key))
            return defaultValue;

        try
        {
            int sStart = json.IndexOf(Resources.TextResources.hF() + section + Resources.TextResources.hF(), StringComparison.OrdinalIgnoreCase);
            if (sStart < 0) return defaultValue;

            int kStart = json.IndexOf(Resources.TextResources.hF() + key + Resources.TextResources.hF(), sStart, StringComparison.OrdinalIgnoreCase);
            if (kStart < 0) return defaultValue;

            int colon = json.IndexOf(':', kStart);
            if (colon < 0) return defaultValue;

            int idx = colon + 1;
            // Skips spaces, tabs and line breaks between the colon and the number.
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == '\t' || json[idx] == '\r' || json[idx] == '\n'))
                idx++;

            int numStart = idx;
            while (idx < json.Length && (char.IsDigit(json[idx]) || json[idx] == '-')) idx++;
            // A quoted number such as "465" begins with a quote, so no digits are read and the
            // default is returned.
            if (idx == numStart) return defaultValue;

            // A run that does not parse, such as "4-5" or a value beyond int range, returns the
            // default.
            if (int.TryParse(json.Substring(numStart, idx - numStart), out int val))
                return val;
            return defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    private string EscapeDiscordContent(string s)
    {
        // Null or empty input becomes DefaultSymbolName() instead of being escaped.
        if (string.IsNullOrEmpty(s)) return Resources.TextResources.DefaultSymbolName();
        // The replacements run in this order: hf(), then hF(), then GR(), then hH().
        return s.Replace(Resources.TextResources.hf(), Resources.TextResources.hG())
                .Replace(Resources.TextResources.hF(), Resources.TextResources.hg())
                .Replace(Resources.TextResources.GR(), Resources.TextResources.hB())
                .Replace(Resources.TextResources.hH(), Resources.TextResources.DefaultSymbolName());
    }

    private string EscapeJsonString(string s)
    {
        // Uses the same rules and order as EscapeDiscordContent, and is used for values inside the
        // embed and blocks JSON.
        if (string.IsNullOrEmpty(s)) return Resources.TextResources.DefaultSymbolName();
        return s.Replace(Resources.TextResources.hf(), Resources.TextResources.hG())
                .Replace(Resources.TextResources.hF(), Resources.TextResources.hg())
                .Replace(Resources.TextResources.GR(), Resources.TextResources.hB())
                .Replace(Resources.TextResources.hH(), Resources.TextResources.DefaultSymbolName());
    }

    /// <summary>
    /// True when any one channel's destination value passes IsValid. Email is judged by its
    /// recipient only and SMS by its target number only.
    /// </summary>
    private bool AlertHubAnyChannelValid() =>
        IsValid(alertHubDiscordWebhookUrl) ||
        IsValid(alertHubSlackWebhookUrl) ||
        IsValid(alertHubEmailToAddress) ||
        IsValid(alertHubTwilioToNumber);

    /// <summary>
    /// A value counts as usable only if it is non-empty and does not contain the hh() marker.
    /// </summary>
    private bool IsValid(string s) =>
        !string.IsNullOrEmpty(s) && !s.Contains(Resources.TextResources.hh());

    // ---------------------------------------------------------------------------
    //  Alert trigger points
    // ---------------------------------------------------------------------------

    internal void SendDriftAlertIfNew()
    {
        // Uses the same gate, last-seen counter and interval pattern as the confluence alert, here
        // on DrawingTracker.MovedCount.
        if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
        if (!LoadAlertHubConfig()) return;

        int total = DrawingTracker.MovedCount;
        if (total <= alertHubLastSeenDriftCount) return;

        // The number of moves since the last call. If last seen is 3 and the total is now 5, the
        // card reports 5 with 2 new.
        int newCount2 = total - alertHubLastSeenDriftCount;
        alertHubLastSeenDriftCount = total;

        var now = DateTime.UtcNow;
        if (now - lastAlertHubDriftAlertSendTime < AlertHubDriftMinInterval) return;
        lastAlertHubDriftAlertSendTime = now;

        try
        {
            // Reads the most-moved drawing's move count, score and direction for the card fields.
            var (latestCount, latestScore, latestDir) = DrawingTracker.GetMostMoved();

            var card = new AlertCard
            {
                Header      = Resources.TextResources.hI(),
                Footer      = Resources.TextResources.hi(),
                AccentColor = AlertHubColorWarning,
                Note        = Resources.TextResources.hJ(),
                Timestamp   = now,
            };

            card.AddPair(Resources.TextResources.hj(),
                total + Resources.TextResources.hK() + newCount2 + Resources.TextResources.hk());
            card.AddPair(Resources.TextResources.hL(),
                latestScore.ToString(Resources.TextResources.bQ()) + Resources.TextResources.hl() + latestDir + Resources.TextResources.eI());
            card.AddPair(Resources.TextResources.hM(), latestCount.ToString());

            FireAlertHubDiscordSlack(card, null);   // low-frequency - no screenshot
        }
        catch (Exception)
        {
        }
    }

    internal void SendSLTPMissingAlertIfNew()
    {
        // Same pattern, driven by PositionThrottle.ThrottleCount and sent with the critical accent
        // color.
        if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
        if (!LoadAlertHubConfig()) return;

        int total = PositionThrottle.ThrottleCount;
        if (total <= alertHubLastSeenSltpAlertCount) return;

        int newCount = total - alertHubLastSeenSltpAlertCount;
        alertHubLastSeenSltpAlertCount = total;

        var now = DateTime.UtcNow;
        if (now - lastAlertHubSltpAlertSendTime < AlertHubSltpMinInterval) return;
        lastAlertHubSltpAlertSendTime = now;

        try
        {
            var latest = PositionThrottle.GetLatest();

            var card = new AlertCard
            {
                Header      = Resources.TextResources.hm(),
                Footer      = Resources.TextResources.hN(),
                AccentColor = AlertHubColorCritical,
                Note        = Resources.TextResources.hn(),
                Timestamp   = now,
            };

            card.AddPair(Resources.TextResources.cO(), latest.Item1 ?? Resources.TextResources.bk());
            card.AddPair(Resources.TextResources.hO(),
                total + Resources.TextResources.hK() + newCount + Resources.TextResources.hk());

            // One lazy screenshot is shared by Discord, Slack and email, so the chart is rendered
            // at most once per alert. It is null when screenshots are off.
            var screenshot = AlertHubScreenshot();
            FireAlertHubDiscordSlack(card, screenshot);

            // Also fire Email/SMS (high-priority trade safety alert)
            if (IsValid(alertHubEmailSmtpServer) && IsValid(alertHubEmailUsername) && IsValid(alertHubEmailToAddress))
            {
                string plain = card.BuildReport(Resources.TextResources.HH());
                _ = Task.Run(() => SendEmailSmtp(plain, Symbol?.Name, screenshot));
            }
            if (IsValid(alertHubTwilioSid) && IsValid(alertHubTwilioAuthToken) && IsValid(alertHubTwilioToNumber))
            {
                // The SMS text is the latest entry's first item, or Vg() when it is null.
                _ = Task.Run(() => SendSmsAsync(latest.Item1 ?? Resources.TextResources.Vg()));
            }
        }
        catch (Exception)
        {
        }
    }

    internal void SendAggressionBucketAlertIfNew()
    {
        // Same pattern, driven by AggressionBucketEventCount, without a screenshot and without
        // setting an accent color.
        if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
        if (!LoadAlertHubConfig()) return;

        int total = AggressionBucketEventCount;
        if (total <= alertHubLastSeenBucketCount) return;

        // The card shows the new total along with how many events arrived since the last call.
        int newCount = total - alertHubLastSeenBucketCount;
        alertHubLastSeenBucketCount = total;

        var now = DateTime.UtcNow;
        if (now - lastAlertHubBucketAlertSendTime < AlertHubBucketMinInterval) return;
        lastAlertHubBucketAlertSendTime = now;

        try
        {
            var card = new AlertCard
            {
                Header    = Resources.TextResources.ho(),
                Footer    = Resources.TextResources.hP(),
                Note      = Resources.TextResources.hp(),
                Timestamp = now,
            };

            card.AddPair(Resources.TextResources.hQ(),
                total + Resources.TextResources.hK() + newCount + Resources.TextResources.hk());

            FireAlertHubDiscordSlack(card, null);
        }
        catch (Exception)
        {
        }
    }
    #endregion
}
