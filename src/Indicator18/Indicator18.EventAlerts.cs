/*
 * Turns the indicator's running event counters into throttled alert cards and formats Telegram
 * signal text. Each Send…AlertIfNew method follows the same path: check the module gate, load the
 * alert hub config, compare a public event counter with its last-seen copy, apply a per-type
 * minimum interval, then build an AlertCard and pass it to FireAlertHubDiscordSlack.
 * FireAlertHubDiscordSlack starts background tasks for whichever webhooks are configured.
 * HandleAlertHubSendTestRequest consumes a one-shot flag and sends a diagnostic card to every
 * configured channel. The remaining helpers read the Telegram config file, build message text and
 * merge three volume bands into one profile.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using TradingPlatform.BusinessLayer;
using Trading;
using Contracts;
using App.Planning;
using TextResources = Resources.TextResources;

namespace Indicator18
{
    public sealed partial class Indicator18 : global::TradingPlatform.BusinessLayer.Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Sends one warning card per burst of new confluence conflicts. The last-seen counter is
        /// updated before the throttle check, so events that arrive inside the interval are
        /// absorbed. For example, with last seen 5 and a current count of 8, newCount is 3 and last
        /// seen becomes 8. If the interval has not elapsed, nothing is sent, and the next call
        /// compares against 8, so those 3 are never reported.
        /// </summary>
        internal void SendConfluenceConflictAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;
            long cc = ConfluenceConflictCount;
            // A count equal to or below the last-seen value means nothing new has happened, so no
            // card is sent.
            if (cc <= alertHubLastSeenConflictCount) return;
            long newCount = cc - alertHubLastSeenConflictCount;
            alertHubLastSeenConflictCount = cc;

            DateTime now = DateTime.UtcNow;
            // The send time is stamped before the card is built. A card that throws inside the try
            // still uses up the interval.
            if (now - lastAlertHubConflictAlertSendTime < AlertHubConflictMinInterval) return;
            lastAlertHubConflictAlertSendTime = now;

            try
            {
                // The latest confluence result may be null, for example before any evaluation has
                // run. In that case the bull and bear rows are left off the card.
                var cr = LastConfluenceResult;
                var card = new AlertCard {
                    Header      = TextResources.hq(),
                    Footer      = TextResources.hR(),
                    AccentColor = AlertHubColorWarning,
                    Note        = TextResources.hr(),
                    Timestamp   = now
                };
                // The row shows the running total together with the number of new events since the
                // last alert. This pattern is repeated in every event alert below.
                card.AddPair(TextResources.hS(),  $"{cc}{TextResources.hK()}{newCount}{TextResources.hk()}");
                if (cr != null) {
                    card.AddPair(TextResources.hs(),  $"{cr.BullCount}{TextResources.hT()}{cr.BullScore}{TextResources.eI()}");
                    card.AddPair(TextResources.ht(), $"{cr.BearCount}{TextResources.hT()}{cr.BearScore}{TextResources.eI()}");
                }
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same counter, throttle and card flow as the conflict alert, with its own last-seen field
        /// and interval. This card sets no AccentColor.
        /// </summary>
        internal void SendStackedImbalanceAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int si = StackedImbalanceEventCount;
            if (si <= alertHubLastSeenStackedCount) return;
            int newCount = si - alertHubLastSeenStackedCount;
            alertHubLastSeenStackedCount = si;

            DateTime nowS = DateTime.UtcNow;
            if (nowS - lastAlertHubStackedAlertSendTime < AlertHubStackedMinInterval) return;
            lastAlertHubStackedAlertSendTime = nowS;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.hU(), Footer = TextResources.hu(), Note = TextResources.hV(), Timestamp = nowS
                };
                card.AddPair(TextResources.hQ(), $"{si}{TextResources.hK()}{newCount}{TextResources.hk()}");
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Surge alert. When the speed axis is enabled, it adds a separate row with the speed-surge
        /// total. That row shows the running total, not a delta.
        /// </summary>
        internal void SendSurgeAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int sp = SurgeEventCount;
            if (sp <= alertHubLastSeenSurgeCount) return;
            int newCount = sp - alertHubLastSeenSurgeCount;
            alertHubLastSeenSurgeCount = sp;

            DateTime nowV = DateTime.UtcNow;
            if (nowV - lastAlertHubSurgeAlertSendTime < AlertHubSurgeMinInterval) return;
            lastAlertHubSurgeAlertSendTime = nowV;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.hv(), Footer = TextResources.hW(), Note = TextResources.hw(), Timestamp = nowV
                };
                card.AddPair(TextResources.hQ(), $"{sp}{TextResources.hK()}{newCount}{TextResources.hk()}");
                if (SurgeSpeedAxisEnabled) card.AddPair(TextResources.hX(), SpeedSurgeEventCount.ToString());
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Liquidity-run alert, using the same counter-then-throttle sequence with its own interval
        /// field.
        /// </summary>
        internal void SendLiquidityRunAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int lr = LiquidityRunEventCount;
            if (lr <= alertHubLastSeenLiquidityRunCount) return;
            int newCount = lr - alertHubLastSeenLiquidityRunCount;
            alertHubLastSeenLiquidityRunCount = lr;

            DateTime nowL = DateTime.UtcNow;
            if (nowL - lastAlertHubLiquidityRunAlertSendTime < AlertHubLiquidityRunMinInterval) return;
            lastAlertHubLiquidityRunAlertSendTime = nowL;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.hx(), Footer = TextResources.hY(), Note = TextResources.hy(), Timestamp = nowL
                };
                card.AddPair(TextResources.hQ(), $"{lr}{TextResources.hK()}{newCount}{TextResources.hk()}");
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Delta-participation alert. When sub-signals are enabled, GetDeltaQualityCounts fills
        /// three counts through out parameters, and all three are written into a single row.
        /// </summary>
        internal void SendDeltaParticipationAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int dp = DeltaParticipationEventCount;
            if (dp <= alertHubLastSeenDeltaPartCount) return;
            int newCount = dp - alertHubLastSeenDeltaPartCount;
            alertHubLastSeenDeltaPartCount = dp;

            DateTime nowD = DateTime.UtcNow;
            if (nowD - lastAlertHubDeltaPartAlertSendTime < AlertHubDeltaPartMinInterval) return;
            lastAlertHubDeltaPartAlertSendTime = nowD;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.hZ(), Footer = TextResources.hz(), Note = TextResources.IA(), Timestamp = nowD
                };
                card.AddPair(TextResources.hQ(), $"{dp}{TextResources.hK()}{newCount}{TextResources.hk()}");
                if (DeltaParticipationSubSignalsEnabled) {
                    int hq; int pp; int wk; GetDeltaQualityCounts(out hq, out pp, out wk);
                    card.AddPair(TextResources.Ia(), $"{TextResources.IB()}{hq}{TextResources.Ib()}{pp}{TextResources.IC()}{wk}");
                }
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Trapped-traders alert. It shares the AlertHubS4MinInterval length with the delta-flip
        /// and unfinished-business alerts. Each of the three keeps its own last-send timestamp, so
        /// one does not throttle the others.
        /// </summary>
        internal void SendTrappedTradersAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int tt = TrappedTradersEventCount;
            if (tt <= alertHubLastSeenTrappedCount) return;
            int newCount = tt - alertHubLastSeenTrappedCount;
            alertHubLastSeenTrappedCount = tt;

            DateTime nowT = DateTime.UtcNow;
            if (nowT - lastAlertHubTrappedAlertSendTime < AlertHubS4MinInterval) return;
            lastAlertHubTrappedAlertSendTime = nowT;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.Ic(), Footer = TextResources.ID(), Note = TextResources.Id(), Timestamp = nowT
                };
                card.AddPair(TextResources.hQ(), $"{tt}{TextResources.hK()}{newCount}{TextResources.hk()}");
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Delta-flip alert, following the same counter, interval and card pattern as the
        /// trapped-traders alert.
        /// </summary>
        internal void SendDeltaFlipAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int df = DeltaFlipEventCount;
            if (df <= alertHubLastSeenDeltaFlipCount) return;
            int newCount = df - alertHubLastSeenDeltaFlipCount;
            alertHubLastSeenDeltaFlipCount = df;

            DateTime nowF = DateTime.UtcNow;
            if (nowF - lastAlertHubDeltaFlipAlertSendTime < AlertHubS4MinInterval) return;
            lastAlertHubDeltaFlipAlertSendTime = nowF;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.IE(), Footer = TextResources.Ie(), Note = TextResources.IF(), Timestamp = nowF
                };
                card.AddPair(TextResources.hQ(), $"{df}{TextResources.hK()}{newCount}{TextResources.hk()}");
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unfinished-business alert, using the same pattern with its own counter and timestamp
        /// fields.
        /// </summary>
        internal void SendUnfinishedBusinessAlertIfNew()
        {
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;
            if (!LoadAlertHubConfig()) return;

            int ub = UnfinishedBusinessEventCount;
            if (ub <= alertHubLastSeenUnfinishedCount) return;
            int newCount = ub - alertHubLastSeenUnfinishedCount;
            alertHubLastSeenUnfinishedCount = ub;

            DateTime nowU = DateTime.UtcNow;
            if (nowU - lastAlertHubUnfinishedAlertSendTime < AlertHubS4MinInterval) return;
            lastAlertHubUnfinishedAlertSendTime = nowU;

            try
            {
                var card = new AlertCard {
                    Header = TextResources.If(), Footer = TextResources.IG(), Note = TextResources.Ig(), Timestamp = nowU
                };
                card.AddPair(TextResources.hQ(), $"{ub}{TextResources.hK()}{newCount}{TextResources.hk()}");
                FireAlertHubDiscordSlack(card);
            }
            catch (Exception) { }
        }

        // fire Discord/Slack if configured
        private void FireAlertHubDiscordSlack(AlertCard card, Lazy<byte[]> screenshot = null)
        {
            // Each channel runs as a fire-and-forget Task.Run, and the task is discarded, so the
            // caller never waits on network I/O. The lambdas read the webhook and avatar fields
            // when the task runs, not when it is queued.
            if (IsValid(alertHubDiscordWebhookUrl)) {
                _ = System.Threading.Tasks.Task.Run(() => AlertHubSendDiscordAsync(alertHubDiscordWebhookUrl, card, alertHubDiscordAvatarUrl, screenshot, alertHubScreenshotMessageText));
            }
            if (IsValid(alertHubSlackWebhookUrl)) {
                _ = System.Threading.Tasks.Task.Run(() => AlertHubSendSlackAsync(alertHubSlackWebhookUrl, card));
            }
        }

        // process one-shot Send Test request from Settings button (consume trigger, validate, bypass throttle)
        internal void HandleAlertHubSendTestRequest()
        {
            // The flag is cleared before any further check. A single button press triggers at most
            // one attempt, even when the module gate or config load then returns early.
            if (!AlertHubSendTest) return;
            AlertHubSendTest = false;
            if (!IsModuleActive(AlertHubEnabled, ComponentRegistry.ComponentRule.Level14)) return;

            // force config reload
            alertHubConfigLoaded = false;
            // Clearing alertHubConfigLoaded makes LoadAlertHubConfig read the settings again, so
            // values edited just before the test are used.
            if (!LoadAlertHubConfig()) return;

            // reset all throttle timestamps
            lastAlertHubDiscordSendTime = DateTime.MinValue;
            // Only the per-channel send times are reset here. The per-event timestamps used by the
            // Send…AlertIfNew methods are left unchanged.
            lastAlertHubSlackSendTime   = DateTime.MinValue;
            lastAlertHubEmailSendTime   = DateTime.MinValue;
            lastAlertHubSmsSendTime     = DateTime.MinValue;

            var card = new AlertCard {
                Header      = TextResources.IH(),
                Footer      = TextResources.Ih(),
                AccentColor = AlertHubColorTest,
                Note        = TextResources.II()
            };
            // Each of these rows reports whether a channel's address or number is set. This gives
            // the test card a status overview of the configuration.
            card.AddPair(TextResources.Ii(),     IsValid(alertHubDiscordWebhookUrl) ? TextResources.Ij() : TextResources.IJ());
            card.AddPair(TextResources.IK(),       IsValid(alertHubSlackWebhookUrl)   ? TextResources.Ij() : TextResources.IJ());
            card.AddPair(TextResources.Ik(),      IsValid(alertHubEmailToAddress)    ? TextResources.Ij() : TextResources.IJ());
            card.AddPair(TextResources.IL(),      IsValid(alertHubTwilioToNumber)    ? TextResources.Ij() : TextResources.IJ());
            // The displayed throttle is clamped to a minimum of 1 second, so a setting of 0 or a
            // negative value shows as 1.
            card.AddPair(TextResources.Il(),     $"{Math.Max(1, AlertHubThrottleSec)}{TextResources.IM()}");
            card.AddPair(TextResources.Im(),      AlertHubScreenshotEnabled ? TextResources.In() : TextResources.IN());

            // The same screenshot object is passed to both the webhook sender and the email
            // sender.
            var screenshot = AlertHubScreenshot();
            FireAlertHubDiscordSlack(card, screenshot);

            // call only configured channels
            if (IsValid(alertHubEmailSmtpServer) && IsValid(alertHubEmailUsername) && IsValid(alertHubEmailToAddress)) {
                // The HTML body is built on the calling thread, so the background task receives a
                // finished string rather than the card.
                string htmlBody = card.BuildReport(TextResources.HH());
                _ = System.Threading.Tasks.Task.Run(() => AlertHubSendEmail(htmlBody, screenshot));
            }
            if (IsValid(alertHubTwilioSid) && IsValid(alertHubTwilioAuthToken) && IsValid(alertHubTwilioToNumber)) {
                // The SMS is only attempted when the SID, auth token and destination number are
                // all set. Its text includes at most the first 8 characters of the API key; a
                // shorter key is included whole.
                _ = System.Threading.Tasks.Task.Run(async () => await AlertHubSendSmsAsync(alertHubTwilioSid,
                                                                       alertHubTwilioAuthToken,
                                                                       alertHubTwilioFromNumber,
                                                                       alertHubTwilioToNumber,
                                                                       $"{TextResources.dr()}{AlertHubApiKey.Substring(0, Math.Min(8, AlertHubApiKey.Length))}{TextResources.ds()}"));
            }
        }

        /// <summary>
        /// Caches the Telegram settings after the first load attempt. Nothing in this code resets
        /// it, so the file is read only once.
        /// </summary>
        private bool telegramConfigLoaded;
        private string telegramBotToken, telegramChatId;

        private bool LoadTelegramConfig()
        {
            // Once loaded, the method answers from the cached token without reading the file
            // again.
            if (telegramConfigLoaded) return !string.IsNullOrEmpty(telegramBotToken);
            telegramConfigLoaded = true;
            try
            {
                // The config path is built from the user's Documents folder, not an
                // application-data folder.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string path = System.IO.Path.Combine(appData, TextResources.HR(), TextResources.IO());

                // auto-create template
                if (!System.IO.File.Exists(path))
                {
                    string dir = System.IO.Path.GetDirectoryName(path);
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    // When the file is missing, a template is written and false is returned.
                    // Because the loaded flag is already set, a later fill-in of the template is
                    // not picked up by this instance.
                    System.IO.File.WriteAllText(path, TextResources.Io(), System.Text.Encoding.UTF8);
                    return false; // template is not valid; user must fill it in
                }

                string json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                telegramBotToken = ExtractJsonStringValue(json, TextResources.IP());
                telegramChatId   = ExtractJsonStringValue(json, TextResources.Ip());

                // A value that still contains the template marker text is treated as not
                // configured. Both the token and the chat id must pass this check.
                if (string.IsNullOrEmpty(telegramBotToken) || telegramBotToken.Contains(TextResources.hh()))
                    return false;
                if (string.IsNullOrEmpty(telegramChatId) || telegramChatId.Contains(TextResources.hh()))
                    return false;

                return true;
            }
            catch { return false; }
        }

        private string FormatTelegramPreviewMessage(RuleEvaluation rule, string symbol)
        {
            // Known setup IDs map to display names. Any other rule type falls back to its enum
            // name.
            string signalName = rule.RuleType switch {
                RuleId.Setup1 => TextResources.IQ(),
                RuleId.Setup2 => TextResources.Iq(),
                RuleId.Setup3 => TextResources.IR(),
                RuleId.Setup4 => TextResources.Ir(),
                _ => rule.RuleType.ToString()
            };
            // Uses the preview instant's timestamp when one exists, and the current UTC time
            // otherwise.
            DateTime candleTs = rule.GetPreviewInstant()?.Timestamp ?? DateTime.UtcNow;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{TextResources.IS()}{signalName}{TextResources.Is()}");
            sb.AppendLine($"{TextResources.IT()}{symbol}{TextResources.It()}{rule.EntryPrice.ToString(TextResources.bQ())}{TextResources.IU()}{rule.Score().ToString(TextResources.DG())}{TextResources.Iu()}");
            sb.AppendLine(TextResources.IV());
            return sb.ToString();
        }

        private string FormatTelegramMessage(RuleEvaluation rule, string symbol)
        {
            // Setup1 and Setup3 share one label, and every other rule type, including unknown
            // ones, gets the other label.
            string instrType = rule.RuleType == RuleId.Setup1 || rule.RuleType == RuleId.Setup3 ? TextResources.IW() : TextResources.Iv();
            string signalName = rule.RuleType switch {
                RuleId.Setup1 => TextResources.IQ(),
                RuleId.Setup2 => TextResources.Iq(),
                RuleId.Setup3 => TextResources.IR(),
                RuleId.Setup4 => TextResources.Ir(),
                _ => rule.RuleType.ToString()
            };

            double entry = rule.EntryPrice;
            double sl    = rule.StopPrice;
            double t1    = rule.Target1;
            double t2    = rule.Target2;
            // Distances are converted to ticks with a fixed 0.01 tick size. For example, entry
            // 100.00 and stop 99.50 give 50 ticks, and target 1 at 101.00 gives 100 ticks, so the
            // reward-to-risk ratio is 2.0.
            double slTks = Math.Abs(entry - sl) / 0.01;
            double t1Tks = Math.Abs(t1 - entry) / 0.01;
            double t2Tks = Math.Abs(t2 - entry) / 0.01;
            // A stop equal to the entry gives zero risk ticks. The ratios are then reported as 0
            // instead of dividing by zero.
            double t1Rr  = slTks > 0 ? t1Tks / slTks : 0;
            double t2Rr  = slTks > 0 ? t2Tks / slTks : 0;

            DateTime candleTs = rule.GetPreviewInstant()?.Timestamp ?? DateTime.UtcNow;
            string candleTimeLocal = candleTs.ToLocalTime().ToString(TextResources.Iw());
            // Side effect: the formatted candle time is stored on the preview engine, so building
            // this message also updates that shared state.
            previewEngine.FiredCandleTimeLocal = candleTimeLocal;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{TextResources.IX()}{instrType}{TextResources.Ix()}{signalName}{TextResources.IY()}{candleTimeLocal}{TextResources.Iu()}");
            sb.AppendLine(TextResources.Iy());
            sb.AppendLine($"{TextResources.IZ()}{symbol}{TextResources.Iz()}");
            sb.AppendLine($"{TextResources.iA()}{entry.ToString(TextResources.bQ())}{TextResources.Iu()}");
            sb.AppendLine($"{TextResources.ia()}{sl.ToString(TextResources.bQ())}{TextResources.iB()}{slTks.ToString(TextResources.cB())}{TextResources.ib()}");
            sb.AppendLine($"{TextResources.iC()}{t1.ToString(TextResources.bQ())}{TextResources.ic()}{t1Tks.ToString(TextResources.cB())}{TextResources.ib()}");
            sb.AppendLine($"{TextResources.iD()}{t2.ToString(TextResources.bQ())}{TextResources.ic()}{t2Tks.ToString(TextResources.cB())}{TextResources.ib()}");
            sb.AppendLine($"{TextResources.id()}{t1Rr.ToString(TextResources.DG())}{TextResources.Dj()}{t2Rr.ToString(TextResources.DG())}");
            sb.AppendLine($"{TextResources.iE()}{rule.Score().ToString(TextResources.DG())}{TextResources.Iu()}");
            sb.AppendLine($"{TextResources.ie()}{candleTs.ToLocalTime().ToString(TextResources.DateTimeFormat())}{TextResources.Iu()}");
            sb.AppendLine(TextResources.Iy());

            return sb.ToString();
        }

        // map internal rule IDs to exit style names
        private static string ResolveExitStyleName(string ruleId)
        {
            // Compares the ID against four fixed IDs and returns the matching display name.
            // Unknown IDs are returned unchanged.
            if (ruleId == TextResources.DM()) return TextResources.IQ();
            if (ruleId == TextResources.iF()) return TextResources.Iq();
            if (ruleId == TextResources.@if()) return TextResources.IR();
            if (ruleId == TextResources.Dq()) return TextResources.Ir();
            return ruleId;
        }

        /// <summary>
        /// This is a minimal scan, not a JSON parser. It finds the key wrapped in delimiters, then
        /// the first colon after it, then returns the text between the next two double quotes.
        /// Escapes are not interpreted, so an escaped quote ends the value early. If the value is
        /// not a string, the next quoted text after the colon is returned instead. A missing key,
        /// colon or quote returns null.
        /// </summary>
        private static string ExtractJsonStringValue(string json, string key)
        {
            string keyPattern = TextResources.hF() + key + TextResources.hF();
            int idx = json.IndexOf(keyPattern, StringComparison.Ordinal);
            if (idx < 0) return null;
            int valueStart = json.IndexOf(':', idx + keyPattern.Length);
            if (valueStart < 0) return null;
            int quoteStart = json.IndexOf('"', valueStart + 1);
            if (quoteStart < 0) return null;
            int quoteEnd = json.IndexOf('"', quoteStart + 1);
            if (quoteEnd < 0) return null;
            return json.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
        }

        /// <summary>
        /// Merges three volume bands into one single-member profile. The POC is the
        /// POC-volume-weighted mean of the three band POCs, with negative volumes counted as zero.
        /// For example, POCs 100, 102 and 98 with volumes 10, 30 and 0 give (1000 + 3060) / 40 =
        /// 101.5.
        /// </summary>
        private static ProfileStats BuildFailureReferenceComponentProfileFromBands(
            VolumeBucket top,
            VolumeBucket middle,
            VolumeBucket bottom,
            bool isSyntheticProfile)
        {
            var profile = new ProfileStats();
            double topPoc = SafeProfilePrice(top.Poc);
            double middlePoc = SafeProfilePrice(middle.Poc);
            double bottomPoc = SafeProfilePrice(bottom.Poc);
            double pocVolume = Math.Max(0.0, top.PocVolume)
                             + Math.Max(0.0, middle.PocVolume)
                             + Math.Max(0.0, bottom.PocVolume);
            if (pocVolume > 0.0)
            {
                profile.Poc = ((topPoc * Math.Max(0.0, top.PocVolume))
                             + (middlePoc * Math.Max(0.0, middle.PocVolume))
                             + (bottomPoc * Math.Max(0.0, bottom.PocVolume))) / pocVolume;
            }
            else
            {
                // With no positive POC volume, the middle POC is used when it is positive.
                // Otherwise the larger of the top and bottom POCs is used, floored at 0.
                profile.Poc = middlePoc > 0.0 ? middlePoc : Math.Max(Math.Max(topPoc, bottomPoc), 0.0);
            }
            // The value-area bounds are simply the highest and lowest of the three band POCs, not
            // derived from volume.
            profile.Vah = Math.Max(topPoc, Math.Max(middlePoc, bottomPoc));
            profile.Val = Math.Min(topPoc, Math.Min(middlePoc, bottomPoc));
            profile.MemberBandCount = 1;
            profile.SyntheticBandCount = isSyntheticProfile ? 1 : 0;
            profile.IsSyntheticProfile = isSyntheticProfile;
            // The quality tag is derived from a member count of 1 and a synthetic count of 1 or 0,
            // so it only reflects whether the input was synthetic.
            profile.ProfileQualityTag = BuildProfileQualityTag(profile.MemberBandCount, profile.SyntheticBandCount);
            if (profile.Vah < profile.Val)
            {
                double swap = profile.Vah;
                profile.Vah = profile.Val;
                profile.Val = swap;
            }
            // The debug text records the tag and the final POC, VAH and VAL in a fixed numeric
            // format.
            profile.DebugText = TextResources.iG() + profile.ProfileQualityTag
                              + TextResources.ig() + profile.Poc.ToString(TextResources.bQ())
                              + TextResources.iH() + profile.Vah.ToString(TextResources.bQ())
                              + TextResources.ih() + profile.Val.ToString(TextResources.bQ());
            return profile;
        }

    }
}
