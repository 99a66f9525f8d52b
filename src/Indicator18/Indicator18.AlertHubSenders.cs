/*
 * Sends Alert Hub notifications over HTTP to Discord, Slack, Telegram and SMS endpoints, each as
 * an async state machine that runs through IAsyncStateMachine.MoveNext and is started by
 * SendTelegramMessageAsync or StartAlertHubSender. Each webhook sender first checks its channel's
 * settings, backoff deadline and minimum interval on the owning Indicator18, stamps the send time,
 * builds a request body and posts it through a shared HTTP client field; the Discord and Slack
 * senders turn a 429 reply into a new backoff deadline. A suspended machine keeps its request
 * content alive between awaits and resumes in MoveNext with State 0 (or 1 for Telegram's body
 * read), and State -2 marks it finished. Two small context classes send an SMS and an email for a
 * pending key and keep their failures from reaching the caller. The rest declares plain value
 * structs, enums and delegates.
 */
namespace Indicator18
{
    using App.Planning;
    using Contracts;
    using Model;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Trading;
    using TradingPlatform.BusinessLayer;
    using TextResources = global::Resources.TextResources;

    public sealed partial class Indicator18 : Indicator, IVolumeAnalysisIndicator, IIndicatorHost
    {
        /// <summary>
        /// Runs TelegramMessageSender by hand and returns its task. The caller gets a task that
        /// completes when the POST, and any error-body read, is done, or at once when the overlay
        /// flag stops the send.
        /// </summary>
        [AsyncStateMachine(typeof(TelegramMessageSender))]
        [DebuggerStepThrough]
        internal System.Threading.Tasks.Task SendTelegramMessageAsync(string message)
        {
            TelegramMessageSender stateMachine = new TelegramMessageSender();
            // The machine finishes through this builder field, so the returned task must come from
            // it.
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.Message = message;
            // -1 is the value MoveNext treats as a first entry; 0 and 1 mean resuming after the
            // send or the body read.
            stateMachine.State = -1;
            // Start calls MoveNext on this thread and returns at the first await that is not
            // already complete, or when the machine finishes.
            stateMachine.Builder.Start(ref stateMachine);
            // The machine is a class, so stateMachine still points to the object whose Builder
            // field MoveNext completes, and this task follows it.
            return stateMachine.Builder.Task;
        }

        // The Alert Hub senders, each started as SendTelegramMessageAsync starts its state machine;
        // they keep their channel's backoff and minimum interval.
        private System.Threading.Tasks.Task SendDiscordCardAsync(AlertCard card, Lazy<byte[]> screenshot) =>
            StartAlertHubSender(new DiscordCardWebhookState { Owner = this, Alert = card, Screenshot = screenshot, State = -1 }, s => s.Builder.Task);

        /// <summary>
        /// Plain-text form of the Discord sender. It shares the card sender's backoff deadline and
        /// last-send time, so a card and a text message inside one interval let only the first one
        /// through.
        /// </summary>
        private System.Threading.Tasks.Task SendDiscordTextAsync(string message, Lazy<byte[]> screenshot) =>
            StartAlertHubSender(new DiscordContentWebhookState { Owner = this, Message = message, Screenshot = screenshot, State = -1 }, s => s.Builder.Task);

        /// <summary>
        /// Slack card sender. It skips the send when Alert is null or the Slack webhook URL fails
        /// IsValid.
        /// </summary>
        private System.Threading.Tasks.Task SendSlackCardAsync(AlertCard card) =>
            StartAlertHubSender(new SlackBlocksStateMachine { Owner = this, Alert = card, State = -1 }, s => s.Builder.Task);

        /// <summary>
        /// Slack text sender. It shares its backoff and interval with SendSlackCardAsync.
        /// </summary>
        private System.Threading.Tasks.Task SendSlackTextAsync(string message) =>
            StartAlertHubSender(new SlackContentWebhookState { Owner = this, Message = message, State = -1 }, s => s.Builder.Task);

        /// <summary>
        /// SMS sender. It is throttled only by its own minimum interval and has no 429 backoff.
        /// </summary>
        private System.Threading.Tasks.Task SendSmsAsync(string message) =>
            StartAlertHubSender(new TwilioSmsState { Owner = this, Message = message, State = -1 }, s => s.Builder.Task);

        // Runs the machine to its first await; the task is read from the machine's own builder.
        private static System.Threading.Tasks.Task StartAlertHubSender<T>(T stateMachine, Func<T, System.Threading.Tasks.Task> task)
            where T : IAsyncStateMachine
        {
            // A temporary builder only drives Start, which runs MoveNext once. Every await and the
            // result go through the machine's own Builder field.
            AsyncTaskMethodBuilder.Create().Start(ref stateMachine);
            // Reading the task after Start works because T is a class here. For example, a machine
            // that returned early without sending has already called SetResult, so this task is
            // already complete.
            return task(stateMachine);
        }

        private sealed partial class SltpAlertContext
        {
            private sealed partial class PendingKeyState : IAsyncStateMachine
            {
                /// <summary>
                /// Sends one SMS through the owner's SendTwilioSmsAsync for the context's pending
                /// key. Any failure is kept in pendingError instead of faulting the task.
                /// </summary>
                void IAsyncStateMachine.MoveNext()
                {
                    int state = State;
                    try
                    {
                        try
                        {
                            TaskAwaiter pending;
                            // Any State other than 0 is a first entry and starts the send. State 0
                            // means resuming after the SMS task finished.
                            if (state != 0)
                            {
                                // The text is the key's Item1 set between two resource strings. A
                                // null Item1 adds nothing to the concatenation.
                                pending = Closure.owner.SendTwilioSmsAsync(TextResources.Bct() + Closure.pendingKey.Item1 +
                                    TextResources.BcU()).GetAwaiter();
                                if (!pending.IsCompleted)
                                {
                                    State = state = 0;
                                    awaiter = pending;
                                    PendingKeyState machine = this;
                                    // Suspends. The builder calls MoveNext again when the SMS task
                                    // completes, and MoveNext then takes the state-0 branch.
                                    Builder.AwaitUnsafeOnCompleted(ref pending, ref machine);
                                    return;
                                }
                            }
                            else
                            {
                                pending = awaiter;
                                awaiter = default(TaskAwaiter);
                                State = state = -1;
                            }

                            // Rethrows any exception from the SMS task so the catch below can
                            // record it.
                            pending.GetResult();
                        }
                        catch (Exception ex)
                        {
                            // Storing the exception here lets the task still end through SetResult
                            // below.
                            pendingError = ex;
                        }
                    }
                    catch (Exception ex2)
                    {
                        // Only an exception that escapes the inner catch reaches here; it faults
                        // the returned task.
                        State = -2;
                        Builder.SetException(ex2);
                        return;
                    }

                    // -2 marks the machine finished, so it never resumes again.
                    State = -2;
                    Builder.SetResult();
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                }
            }
        }

        /// <summary>
        /// Holds one message for an email send, bound to the SltpAlertContext whose owner and
        /// pending key supply the rest.
        /// </summary>
        private sealed class EmailAlertContext
        {
            public string Message;

            public SltpAlertContext Closure;

            public EmailAlertContext() { }

            /// <summary>
            /// Sends the email on the calling thread with no await. Any exception is dropped, so a
            /// failed send does not stop the caller.
            /// </summary>
            internal void SendEmail()
            {
                try
                {
                    // The second argument falls back to a resource string when the pending key's
                    // Item1 is null. The screenshot is rendered as an argument first, so its
                    // exceptions are also caught below.
                    Closure.owner.SendEmailSmtp(Message, Closure.pendingKey.Item1 ?? TextResources.BCu(),
                        Closure.owner.AlertHubScreenshot());
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Posts an AlertCard to the Discord webhook as multipart form data, with an optional
        /// screenshot part. It obeys the Discord backoff deadline and minimum interval kept on
        /// Owner.
        /// </summary>
        private sealed class DiscordCardWebhookState : IAsyncStateMachine
        {
            /// <summary>
            /// -1 is a first entry, 0 means suspended on the POST, and -2 means finished. MoveNext
            /// branches on this value.
            /// </summary>
            public int State;

            /// <summary>
            /// The machine finishes through this builder, and StartAlertHubSender returns its Task.
            /// </summary>
            public AsyncTaskMethodBuilder Builder;

            public AlertCard Alert;

            /// <summary>
            /// This can be null. When it is set, its Value is read at most once per send, and a
            /// failed read is tolerated.
            /// </summary>
            public Lazy<byte[]> Screenshot;

            public Indicator18 Owner;

            /// <summary>
            /// The time taken once on entry. It is used for both throttle checks and stored as the
            /// last send time.
            /// </summary>
            private DateTime now;

            private byte[] screenshotBytes;

            private Exception captureError;

            /// <summary>
            /// This is kept in a field so it survives a suspension. It is disposed only once the
            /// machine is no longer suspended.
            /// </summary>
            private MultipartFormDataContent content;

            private bool hasScreenshot;

            private string json;

            private HttpResponseMessage response;

            private ByteArrayContent imageContent;

            private HttpResponseMessage tempResponse;

            /// <summary>
            /// The pending POST, kept across the suspension and cleared on resume.
            /// </summary>
            private TaskAwaiter<HttpResponseMessage> awaiter;

            public DiscordCardWebhookState() { }

            /// <summary>
            /// The first entry decides whether to send and prepares the content. The second block
            /// builds the parts and posts them. A resume with State 0 skips straight to reading the
            /// response.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                try
                {
                    bool proceed = true;
                    // When resuming, proceed stays true because only a first entry can reject the
                    // send.
                    if (state != 0)
                    {
                        // An empty or null webhook URL, or a null card, ends the call quietly with
                        // a completed task.
                        proceed = !string.IsNullOrEmpty(Owner.alertHubDiscordWebhookUrl) && Alert != null;
                        if (proceed)
                        {
                            now = DateTime.UtcNow;
                            // Example: with a last send at 10:00:00, a 5-second minimum and now
                            // 10:00:03, the 3-second gap is too short, so nothing is sent. A
                            // backoff deadline of 10:00:30 likewise blocks every send until then.
                            proceed = !( now < Owner.alertHubDiscordBackoffUntilUtc ) &&
                                      !( now - Owner.lastAlertHubDiscordSendTime < Owner.AlertHubDiscordMinInterval );
                        }

                        if (proceed)
                        {
                            // The time is stamped before the post, so a failed or rate-limited
                            // post still counts against the minimum interval.
                            Owner.lastAlertHubDiscordSendTime = now;
                            screenshotBytes = null;
                            if (Screenshot != null)
                                try
                                {
                                    // The alert's one rendering, shared with its other channels;
                                    // it runs on this thread before any await when it is the first.
                                    screenshotBytes = Screenshot.Value;
                                }
                                catch (Exception ex)
                                {
                                    captureError = ex;
                                }

                            // Created only when the send goes ahead, so the early-return path has
                            // nothing to dispose.
                            content = new MultipartFormDataContent();
                        }
                    }

                    // Both a first entry that passed the checks and every resume enter this block.
                    if (proceed)
                    {
                        try
                        {
                            TaskAwaiter<HttpResponseMessage> pending;
                            // First entry: attach the JSON and the optional image, then start the
                            // POST.
                            if (state != 0)
                            {
                                // An image is attached only when the capture gave a non-empty
                                // array. A failed capture leaves screenshotBytes null, and the
                                // card goes out without an image.
                                hasScreenshot = screenshotBytes != null && screenshotBytes.Length != 0;
                                // The embed JSON is built knowing whether an image part follows,
                                // so the two stay consistent.
                                json = Owner.BuildDiscordEmbedJson(Alert, hasScreenshot);
                                content.Add(new StringContent(json, Encoding.UTF8, TextResources.e()),
                                    TextResources.BCV());
                                if (hasScreenshot)
                                {
                                    imageContent = new ByteArrayContent(screenshotBytes);
                                    imageContent.Headers.ContentType = new MediaTypeHeaderValue(TextResources.he());
                                    content.Add(imageContent, TextResources.BCv(), TextResources.hE());
                                    // The multipart content now holds the part, and disposing
                                    // content disposes it as well.
                                    imageContent = null;
                                }

                                pending = alertHubHttp.PostAsync(Owner.alertHubDiscordWebhookUrl, content).GetAwaiter();
                                // A POST that completed at once skips the suspension and reads its
                                // result directly below.
                                if (!pending.IsCompleted)
                                {
                                    State = state = 0;
                                    awaiter = pending;
                                    DiscordCardWebhookState stateMachine = this;
                                    Builder.AwaitUnsafeOnCompleted(ref pending, ref stateMachine);
                                    return;
                                }
                            }
                            else
                            {
                                // Resume path: take the saved awaiter and set State back to -1 so
                                // the finally block may dispose.
                                pending = awaiter;
                                awaiter = default(TaskAwaiter<HttpResponseMessage>);
                                State = state = -1;
                            }

                            // GetResult rethrows any network failure from the POST. That exception
                            // passes through finally and faults the task in the outer catch.
                            tempResponse = pending.GetResult();
                            response = tempResponse;
                            tempResponse = null;
                            // A 429 reply sets a new backoff deadline from the response, and every
                            // later Discord send, card or text, is skipped until it passes. Other
                            // status codes are not acted on.
                            if (response.StatusCode == (HttpStatusCode)429)
                                Owner.alertHubDiscordBackoffUntilUtc =
                                    Indicator18.ComputeAlertHubBackoffUntil(response);

                            json = null;
                            response = null;
                        }
                        finally
                        {
                            // State is 0 only while suspended. Skipping disposal then keeps the
                            // body alive for the in-flight POST, and it is disposed on the resume
                            // that finishes.
                            if (state < 0 && content != null)
                            {
                                ((IDisposable)content).Dispose();
                            }
                        }

                        // Cleared after disposal, so the finished machine holds no content.
                        content = null;
                    }
                }
                catch (Exception ex2)
                {
                    // The screenshot bytes are released whether the send failed or succeeded.
                    State = -2;
                    screenshotBytes = null;
                    Builder.SetException(ex2);
                    return;
                }

                // Normal end, reached after a send or when a throttle or setting check stopped it.
                State = -2;
                screenshotBytes = null;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// Posts plain text to the Discord webhook, with an optional screenshot. It follows the
        /// same throttling, state values and disposal rules as DiscordCardWebhookState, and it
        /// needs no AlertCard.
        /// </summary>
        private sealed class DiscordContentWebhookState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public string Message;

            public Lazy<byte[]> Screenshot;

            public Indicator18 Owner;

            private DateTime now;

            private byte[] screenshotBytes;

            private Exception captureError;

            private MultipartFormDataContent content;

            private string text;

            private HttpResponseMessage response;

            private ByteArrayContent imageContent;

            private HttpResponseMessage tempResponse;

            private TaskAwaiter<HttpResponseMessage> awaiter;

            public DiscordContentWebhookState() { }

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                try
                {
                    bool proceed = true;
                    if (state != 0)
                    {
                        // Only the URL is checked here. There is no card to require.
                        proceed = !string.IsNullOrEmpty(Owner.alertHubDiscordWebhookUrl);
                        if (proceed)
                        {
                            now = DateTime.UtcNow;
                            proceed = !( now < Owner.alertHubDiscordBackoffUntilUtc ) &&
                                      !( now - Owner.lastAlertHubDiscordSendTime < Owner.AlertHubDiscordMinInterval );
                        }

                        if (proceed)
                        {
                            Owner.lastAlertHubDiscordSendTime = now;
                            screenshotBytes = null;
                            if (Screenshot != null)
                                try
                                {
                                    screenshotBytes = Screenshot.Value;
                                }
                                catch (Exception ex)
                                {
                                    captureError = ex;
                                }

                            content = new MultipartFormDataContent();
                        }
                    }

                    if (proceed)
                    {
                        try
                        {
                            TaskAwaiter<HttpResponseMessage> pending;
                            if (state != 0)
                            {
                                // The message is escaped for Discord and placed between two
                                // resource strings to form the text part.
                                text = TextResources.BCW() + Owner.EscapeDiscordContent(Message) +
                                       TextResources.Hn();
                                content.Add(new StringContent(text, Encoding.UTF8, TextResources.e()),
                                    TextResources.BCV());
                                // Example: a screenshot of length 0 counts as no image, so only
                                // the text part is posted.
                                if (screenshotBytes != null && screenshotBytes.Length != 0)
                                {
                                    imageContent = new ByteArrayContent(screenshotBytes);
                                    imageContent.Headers.ContentType = new MediaTypeHeaderValue(TextResources.he());
                                    content.Add(imageContent, TextResources.BCv(), TextResources.hE());
                                    imageContent = null;
                                }

                                // The same shared client and webhook URL as the card sender are
                                // used, so both feed the same 429 backoff.
                                pending = alertHubHttp.PostAsync(Owner.alertHubDiscordWebhookUrl, content).GetAwaiter();
                                if (!pending.IsCompleted)
                                {
                                    State = state = 0;
                                    awaiter = pending;
                                    DiscordContentWebhookState stateMachine = this;
                                    Builder.AwaitUnsafeOnCompleted(ref pending, ref stateMachine);
                                    return;
                                }
                            }
                            else
                            {
                                pending = awaiter;
                                awaiter = default(TaskAwaiter<HttpResponseMessage>);
                                State = state = -1;
                            }

                            tempResponse = pending.GetResult();
                            response = tempResponse;
                            tempResponse = null;
                            // A 429 here also blocks card sends, because the deadline field is
                            // shared.
                            if (response.StatusCode == (HttpStatusCode)429)
                                Owner.alertHubDiscordBackoffUntilUtc =
                                    Indicator18.ComputeAlertHubBackoffUntil(response);

                            text = null;
                            response = null;
                        }
                        finally
                        {
                            // Disposed only once the machine is not suspended, as in the card
                            // sender.
                            if (state < 0 && content != null)
                            {
                                ((IDisposable)content).Dispose();
                            }
                        }

                        content = null;
                    }
                }
                catch (Exception ex2)
                {
                    State = -2;
                    screenshotBytes = null;
                    Builder.SetException(ex2);
                    return;
                }

                State = -2;
                screenshotBytes = null;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// Posts an AlertCard to the Slack webhook as a JSON string body. It uses the Slack backoff
        /// deadline and minimum interval on Owner.
        /// </summary>
        private sealed class SlackBlocksStateMachine : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public AlertCard Alert;

            public Indicator18 Owner;

            private DateTime now;

            private string json;

            private StringContent content;

            private HttpResponseMessage response;

            private HttpResponseMessage rawResponse;

            private TaskAwaiter<HttpResponseMessage> awaiter;

            public SlackBlocksStateMachine() { }

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                try
                {
                    // Declared outside the branches because the first entry sets it in one block
                    // and a resume sets it in another, while the result is read after both.
                    TaskAwaiter<HttpResponseMessage> pending = default(TaskAwaiter<HttpResponseMessage>);
                    bool proceed = true;
                    if (state != 0)
                    {
                        // IsValid decides whether the Slack URL may be used. A null card also ends
                        // the call without sending.
                        proceed = Owner.IsValid(Owner.alertHubSlackWebhookUrl) && Alert != null;
                        if (proceed)
                        {
                            now = DateTime.UtcNow;
                            proceed = !( now < Owner.alertHubSlackBackoffUntilUtc ) &&
                                      !( now - Owner.lastAlertHubSlackSendTime < Owner.AlertHubSlackMinInterval );
                        }

                        if (proceed)
                        {
                            // Stamped before the post, so any attempt, even a failed one, starts
                            // the minimum interval.
                            Owner.lastAlertHubSlackSendTime = now;
                            json = Owner.BuildSlackBlocksJson(Alert);
                            content = new StringContent(json, Encoding.UTF8, TextResources.e());
                            // The POST starts at once on the first entry. There is no separate
                            // build block because this content has no parts.
                            pending = alertHubHttp.PostAsync(Owner.alertHubSlackWebhookUrl, content).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                State = state = 0;
                                awaiter = pending;
                                SlackBlocksStateMachine stateMachine = this;
                                Builder.AwaitUnsafeOnCompleted(ref pending, ref stateMachine);
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Resume path: restore the awaiter and clear it, so the finished machine
                        // holds no reference to the task.
                        pending = awaiter;
                        awaiter = default(TaskAwaiter<HttpResponseMessage>);
                        State = state = -1;
                    }

                    // On a first entry that failed a check, proceed is false and the response read
                    // is skipped.
                    if (proceed)
                    {
                        rawResponse = pending.GetResult();
                        response = rawResponse;
                        rawResponse = null;
                        // A 429 sets the Slack backoff deadline shared with
                        // SlackContentWebhookState.
                        if (response.StatusCode == (HttpStatusCode)429)
                            Owner.alertHubSlackBackoffUntilUtc =
                                Indicator18.ComputeAlertHubBackoffUntil(response);
                    }
                }
                catch (Exception ex)
                {
                    // The fields are cleared on both exit paths, so a faulted machine does not
                    // keep the JSON, content or response.
                    State = -2;
                    json = null;
                    content = null;
                    response = null;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                json = null;
                content = null;
                response = null;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// Posts a plain message to the Slack webhook. It shares the throttling fields of
        /// SlackBlocksStateMachine and has the same await layout.
        /// </summary>
        private sealed class SlackContentWebhookState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public string Message;

            public Indicator18 Owner;

            private DateTime now;

            private string text;

            private StringContent content;

            private HttpResponseMessage response;

            private HttpResponseMessage tempResponse;

            private TaskAwaiter<HttpResponseMessage> awaiter;

            public SlackContentWebhookState() { }

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                try
                {
                    TaskAwaiter<HttpResponseMessage> pending = default(TaskAwaiter<HttpResponseMessage>);
                    bool proceed = true;
                    if (state != 0)
                    {
                        // Only the URL is checked. A message is not required to be non-null here,
                        // and any failure faults the task in the catch below.
                        proceed = Owner.IsValid(Owner.alertHubSlackWebhookUrl);
                        if (proceed)
                        {
                            now = DateTime.UtcNow;
                            proceed = !( now < Owner.alertHubSlackBackoffUntilUtc ) &&
                                      !( now - Owner.lastAlertHubSlackSendTime < Owner.AlertHubSlackMinInterval );
                        }

                        if (proceed)
                        {
                            Owner.lastAlertHubSlackSendTime = now;
                            // The message is JSON-escaped and wrapped in resource strings to form
                            // the body.
                            text = TextResources.Hj() + Owner.EscapeJsonString(Message) + TextResources.Hn();
                            content = new StringContent(text, Encoding.UTF8, TextResources.e());
                            pending = alertHubHttp.PostAsync(Owner.alertHubSlackWebhookUrl, content).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                State = state = 0;
                                awaiter = pending;
                                SlackContentWebhookState stateMachine = this;
                                Builder.AwaitUnsafeOnCompleted(ref pending, ref stateMachine);
                                return;
                            }
                        }
                    }
                    else
                    {
                        pending = awaiter;
                        awaiter = default(TaskAwaiter<HttpResponseMessage>);
                        State = state = -1;
                    }

                    if (proceed)
                    {
                        tempResponse = pending.GetResult();
                        response = tempResponse;
                        tempResponse = null;
                        // A 429 from either Slack sender blocks both until the new deadline.
                        if (response.StatusCode == (HttpStatusCode)429)
                            Owner.alertHubSlackBackoffUntilUtc = Indicator18.ComputeAlertHubBackoffUntil(response);
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    text = null;
                    content = null;
                    response = null;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                text = null;
                content = null;
                response = null;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// Posts a message to a Telegram bot endpoint. It awaits the POST and, on a non-success
        /// status, the reply body, with ConfigureAwait(false). Failures are recorded in error, and
        /// the task still completes normally.
        /// </summary>
        private sealed class TelegramMessageSender : IAsyncStateMachine
        {
            /// <summary>
            /// -1 is a first entry, 0 means suspended on the POST, 1 means suspended on the body
            /// read, and -2 means finished.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public string Message;

            public Indicator18 Owner;

            private string url;

            private string escapedMessage;

            private string body;

            private StringContent content;

            private HttpResponseMessage response;

            private HttpResponseMessage tempResponse;

            private string bodyText;

            private string tempBody;

            private Exception error;

            /// <summary>
            /// Kept while suspended at State 0.
            /// </summary>
            private ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter sendAwaiter;

            /// <summary>
            /// Kept while suspended at State 1.
            /// </summary>
            private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter readAwaiter;

            public TelegramMessageSender() { }

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                try
                {
                    // As uint, -1 becomes 4294967295, so this lets resumes at 0 or 1 straight
                    // through. A first entry goes ahead only when Owner.PyS2OverlayEnabled is
                    // false, and otherwise the task completes without sending.
                    if ((uint)state <= 1u || !Owner.PyS2OverlayEnabled)
                    {
                        try
                        {
                            // True only on the first entry. The URL, escaped message, body and
                            // content are built once and reused after a resume.
                            if ((uint)state > 1u)
                            {
                                // The bot token is inserted between two resource strings to form
                                // the endpoint.
                                url = TextResources.BCw() + Owner.telegramBotToken + TextResources.BCX();
                                // The message is built line by line, so its line breaks are
                                // escaped with the rest for the JSON body.
                                escapedMessage = Owner.EscapeJsonString(Message);
                                body = $"{TextResources.BCx()}{Owner.telegramChatId}{TextResources.BCY()}{escapedMessage}{TextResources.BCy()}";
                                content = new StringContent(body, Encoding.UTF8, TextResources.e());
                            }

                            try
                            {
                                ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter sending =
                                    default(ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter);
                                ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter reading =
                                    default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
                                // Resuming at State 1 goes straight to reading the body. The
                                // synchronous path below sets this flag when the read completes at
                                // once.
                                bool readBody = state == 1;
                                if (state == 1)
                                {
                                    reading = readAwaiter;
                                    readAwaiter = default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
                                    State = state = -1;
                                }
                                else
                                {
                                    // State 0 resumes the POST. Otherwise this is the first entry
                                    // and the POST starts now.
                                    if (state == 0)
                                    {
                                        sending = sendAwaiter;
                                        sendAwaiter =
                                            default(ConfiguredTaskAwaitable<HttpResponseMessage>.ConfiguredTaskAwaiter);
                                        State = state = -1;
                                    }
                                    else
                                    {
                                        // ConfigureAwait(false) lets the continuation run on a
                                        // pool thread instead of returning to the caller's
                                        // context.
                                        sending = telegramHttp.PostAsync(url, content)
                                            .ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                                        if (!sending.IsCompleted)
                                        {
                                            State = state = 0;
                                            sendAwaiter = sending;
                                            TelegramMessageSender stateMachine = this;
                                            Builder.AwaitUnsafeOnCompleted(ref sending, ref stateMachine);
                                            return;
                                        }
                                    }

                                    tempResponse = sending.GetResult();
                                    response = tempResponse;
                                    tempResponse = null;
                                    // A successful reply ends here. Only an error reply has its
                                    // body read.
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        // The read must finish before content is disposed and the
                                        // machine completes.
                                        reading = response.Content.ReadAsStringAsync()
                                            .ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                                        if (!reading.IsCompleted)
                                        {
                                            State = state = 1;
                                            readAwaiter = reading;
                                            TelegramMessageSender stateMachine = this;
                                            Builder.AwaitUnsafeOnCompleted(ref reading, ref stateMachine);
                                            return;
                                        }

                                        readBody = true;
                                    }
                                }

                                // The body text is read to completion and then dropped. The field
                                // does not keep it.
                                if (readBody)
                                {
                                    tempBody = reading.GetResult();
                                    bodyText = tempBody;
                                    tempBody = null;
                                    bodyText = null;
                                }
                            }
                            finally
                            {
                                // Disposal is skipped at State 0 or 1, because the request is
                                // still in flight there.
                                if (state < 0 && content != null)
                                {
                                    ((IDisposable)content).Dispose();
                                }
                            }

                            url = null;
                            escapedMessage = null;
                            body = null;
                            content = null;
                            response = null;
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from building the body, sending or reading are caught
                            // here, so the returned task ends with SetResult.
                            error = ex;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only by exceptions raised outside the inner try, such as while
                    // reading Owner's overlay flag.
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// Sends an SMS through a Twilio REST endpoint as a form-encoded POST with an Authorization
        /// header. It is throttled by its own minimum interval only.
        /// </summary>
        private sealed class TwilioSmsState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public string Message;

            public Indicator18 Owner;

            private DateTime now;

            private string text;

            private string url;

            private HttpRequestMessage request;

            private string authToken;

            private List<KeyValuePair<string, string>> formFields;

            private HttpResponseMessage response;

            private HttpResponseMessage tempResponse;

            private TaskAwaiter<HttpResponseMessage> awaiter;

            public TwilioSmsState() { }

            void IAsyncStateMachine.MoveNext()
            {
                // -1 is a first entry, 0 means suspended on SendAsync, and -2 means finished.
                int state = State;
                try
                {
                    bool proceed = true;
                    if (state != 0)
                    {
                        now = DateTime.UtcNow;
                        // Example: a last send at 09:00:00 with a 60-second minimum blocks any
                        // call before 09:01:00.
                        proceed = !( now - Owner.lastAlertHubSmsSendTime < Owner.AlertHubSmsMinInterval );
                        if (proceed)
                        {
                            // The time is stamped before the credentials are checked, so a call
                            // with missing settings also starts the interval.
                            Owner.lastAlertHubSmsSendTime = now;
                            // The account SID, auth token and destination number must each pass
                            // IsValid. The sender number is optional and handled below.
                            proceed = Owner.IsValid(Owner.alertHubTwilioSid) &&
                                      Owner.IsValid(Owner.alertHubTwilioAuthToken) &&
                                      Owner.IsValid(Owner.alertHubTwilioToNumber);
                        }

                        if (proceed)
                        {
                            // Each occurrence of two resource strings is replaced with a third.
                            // Message must be non-null, or Replace throws and the task faults.
                            text = Message.Replace(TextResources.hB(), TextResources.OD())
                                .Replace(TextResources.GR(), TextResources.OD());
                            // Example: a 200-character text keeps its first 140 characters plus a
                            // resource suffix. A text of exactly 140 characters is left as it is.
                            if (text.Length > 140)
                            {
                                text = text.Substring(0, 140) + TextResources.aIQ();
                            }

                            // The account SID is placed inside the endpoint path between two
                            // resource strings.
                            url = TextResources.BCZ() + Owner.alertHubTwilioSid + TextResources.BCz();
                            request = new HttpRequestMessage(HttpMethod.Post, url);
                        }
                    }

                    if (proceed)
                    {
                        try
                        {
                            TaskAwaiter<HttpResponseMessage> pending;
                            if (state != 0)
                            {
                                // The SID and token, joined by a resource separator, are
                                // Base64-encoded as UTF-8 to form the header credentials.
                                authToken = Convert.ToBase64String(
                                    Encoding.UTF8.GetBytes(
                                        Owner.alertHubTwilioSid + TextResources.aS() + Owner.alertHubTwilioAuthToken));
                                request.Headers.Authorization =
                                    new AuthenticationHeaderValue(TextResources.BcA(), authToken);
                                // The destination and the text are always sent. The sender field
                                // is appended only when configured.
                                formFields = new List<KeyValuePair<string, string>>
                                {
                                    new KeyValuePair<string, string>(TextResources.Bca(), Owner.alertHubTwilioToNumber),
                                    new KeyValuePair<string, string>(TextResources.BcB(), text)
                                };
                                if (Owner.IsValid(Owner.alertHubTwilioFromNumber))
                                {
                                    formFields.Add(new KeyValuePair<string, string>(TextResources.Bcb(),
                                        Owner.alertHubTwilioFromNumber));
                                }

                                // The content is attached to the request, and disposing the
                                // request disposes it too.
                                request.Content = new FormUrlEncodedContent(formFields);
                                // SendAsync carries this request's own Authorization header
                                // instead of using a default on the shared client.
                                pending = alertHubHttp.SendAsync(request).GetAwaiter();
                                if (!pending.IsCompleted)
                                {
                                    State = state = 0;
                                    awaiter = pending;
                                    TwilioSmsState stateMachine = this;
                                    Builder.AwaitUnsafeOnCompleted(ref pending, ref stateMachine);
                                    return;
                                }
                            }
                            else
                            {
                                pending = awaiter;
                                awaiter = default(TaskAwaiter<HttpResponseMessage>);
                                State = state = -1;
                            }

                            tempResponse = pending.GetResult();
                            response = tempResponse;
                            tempResponse = null;

                            authToken = null;
                            formFields = null;
                            response = null;
                        }
                        finally
                        {
                            // The request is disposed only when the machine is not suspended,
                            // keeping it alive across the await.
                            if (state < 0 && request != null)
                            {
                                ((IDisposable)request).Dispose();
                            }
                        }

                        request = null;
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    text = null;
                    url = null;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                text = null;
                url = null;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
            }
        }

        /// <summary>
        /// A value bundle. Assigning it copies every field, so changes made through a copy do not
        /// reach the original.
        /// </summary>
        internal struct PriceLevelState
        {
            public FuelKind Kind;

            public double Price;

            public double Weight;

            public double Limit;

            public bool IsActive;

            public string Label;

            public string Note;
        }

        internal struct FlagState
        {
            public DeathKind Kind;

            public int Count;

            public bool IsEnabled;

            public bool IsVisible;

            public bool IsLocked;

            public bool IsFilled;

            public bool IsMarked;

            public string Tag;
        }

        /// <summary>
        /// Holds its four nested structs by value, so one TradeContext carries its own copies of
        /// entry, exit, flag and zone data.
        /// </summary>
        internal struct TradeContext
        {
            public ColorInfo Source;

            public PriceLevelState Entry;

            public PullbackGrade Exit;

            public FlagState Flags;

            public SwingBreathing Zone;

            public double Score;

            public string Comment;
        }

        /// <summary>
        /// VpinValue is computed on each read from Bottom and is not stored. For example, Bottom
        /// -0.25 reads as 0.25.
        /// </summary>
        internal struct RangeSample
        {
            public double Center;

            public double Width;

            public double Top;

            public double Bottom;

            public DateTime Time;

            /// <summary>The bucket's own VPIN, |buy − sell| over the total.</summary>
            public double VpinValue => Math.Abs(Bottom);
        }

        /// <summary>
        /// Any method bound to this must assign handled before it returns, as the out parameter
        /// requires.
        /// </summary>
        private delegate ExecutionBatch ComputeDelegate(PlanState plan, int barIndex, double first, double second,
            double third, double fourth, double fifth, out bool handled);

        /// <summary>
        /// Backed by a byte. None is 0, so a default LogEntry has Side None.
        /// </summary>
        private enum LogKind : byte
        {
            None = 0,
            Long = 1,
            Short = 2,
            Flat = 3
        }

        /// <summary>
        /// Default is 0 and is the value of an uninitialised field of this type.
        /// </summary>
        public enum FluxConditionMode : int
        {
            Default = 0,
            Alternate = 1
        }

        internal struct PullbackGrade
        {
            public PriceSide Kind;

            public double Volume;

            public double Delta5;

            public double Ratio;

            public bool IsBuy;

            public bool IsSell;

            public string Label;
        }

        internal struct SwingBreathing
        {
            public BreathingKind Kind;

            public double Lower;

            public double Upper;

            public double Mid;

            public bool IsTop;

            public bool IsBottom;

            public bool IsActive;

            public int Rank;

            public string Name;
        }

        internal struct MetaorderEntry
        {
            public int Count;

            public DateTime Start2;

            public DateTime End;

            public double Open;

            public double Close3;

            public double High;

            public double Low;

            public double Mean;

            public double Median;

            public double Maximum;

            public double Minimum;

            public int BarCount;

            public int TradeCount;

            public int TickCount;
        }

        internal struct CompletedMetaorder
        {
            public int Index;

            public double Price;

            public double Volume;

            public int Count;

            public double Bid;

            public double Ask;

            public double Spread;

            public int Depth;

            public DateTime Start3;

            public DateTime End;

            public int Hits;

            public int Misses;

            public double Average;
        }

        /// <summary>
        /// Support is 0, so a default VpinResult reports Kind Support.
        /// </summary>
        internal enum ImbalanceLevel : int
        {
            Support = 0,
            Resistance = 1,
            Pivot = 2
        }

        internal struct VpinResult
        {
            public double Center;

            public double Width;

            public double Top;

            public ImbalanceLevel Kind;

            public int Count;

            public double Bottom;

            public string Label;
        }

        /// <summary>
        /// A bound method must assign both state and nextTransform before it returns.
        /// </summary>
        private delegate void MetaorderEvaluator(int barIndex, PlanState plan, Transform transform,
            MtfDecision decision, bool isLive, out IndicatorState state, out Transform nextTransform);

        /// <summary>
        /// The same inputs as ComputeDelegate without the bar index, and with no handled flag.
        /// </summary>
        private delegate ExecutionBatch ValueDelegate(PlanState plan, double first, double second, double third,
            double fourth, double fifth);

        private struct LogEntry
        {
            public LogKind Side;

            public string Message;

            public DateTime Time;

            public string Source;
        }

        /// <summary>
        /// Standard is 0 and is what a default FluxResult carries in Kind.
        /// </summary>
        public enum FluxDirection : int
        {
            Standard = 0,
            Compact = 1,
            Detailed = 2,
            Custom = 3
        }

        public struct FluxResult
        {
            public FluxDirection Kind;

            public double Price;

            public string Label;
        }

        /// <summary>
        /// An implementer supplies a Name and maps a FluxContext and a direction to a FluxResult.
        /// </summary>
        public interface FluxSignal
        {
            string Name { get; }

            FluxResult GetProfile(FluxContext context, FluxDirection direction);
        }

        private struct AbsorptionMark
        {
            public DateTime Timestamp;

            public double Value;

            public double Change2;

            public bool IsValid2;

            public double Weight;
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime order the fields. Copies share the same Series list.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ChartSeries
        {
            public List<AlertSettings> Series;

            public string Title;

            public double Scale;
        }

        /// <summary>
        /// The Items list is a reference, so copies of this struct share it, while the scalar
        /// fields stay per copy.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ClusterBuilder
        {
            public bool IsComplete;

            public int Index;

            public double Threshold;

            public int Phase;

            public List<BarSnapshot> Items;

            public DateTime Time;

            public double Ratio;

            public double Upper;

            public double Lower;
        }

        /// <summary>
        /// Copies refer to the same Graphics and owner. The colours are per copy.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ChartRenderState
        {
            public Graphics Graphics;

            public Indicator18 Owner;

            public Color PrimaryColor;

            public Color SecondaryColor;
        }

        /// <summary>
        /// The three dictionaries map an int key to lists of rectangles, and copies of the struct
        /// share them.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct LevelLayout
        {
            public int Index;

            public Dictionary<int, List<RectangleF>> Rows;

            public float Height;

            public Dictionary<int, List<RectangleF>> Columns;

            public Dictionary<int, List<RectangleF>> Cells;
        }
    }
}
