// Stands in for the macOS window and its run loop: a text console reads commands from standard input and works the pages
// on one UI thread (PLAN "Stand-ins" item 1). Commands are in ConsolePage.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.MacOS
{
    public static class ConsoleHost
    {
        static readonly object subscriber = new object();
        static TextWriter output;
        static UiContext context;
        static ConsolePage page;
        static volatile bool terminated;
        static readonly List<Timer> timers = new List<Timer>();

        /// <summary>
        /// Runs on the UI thread after DidFinishLaunching and before the first command; cleared once used.
        /// </summary>
        public static Action Startup;

        internal static TextWriter Out
        {
            get { return output ?? Console.Out; }
        }

        internal static UiContext Context
        {
            get { return context; }
        }

        /// <summary>
        /// Starts a UI thread, calls the application delegate's DidFinishLaunching on it, then runs the commands read
        /// from input until quit or the end of input. Each command is echoed as "> LINE" before its output.
        /// </summary>
        public static void Run(TextReader input, TextWriter output)
        {
            ConsoleHost.output = TextWriter.Synchronized(output);
            NSHttpCookieStorage.SharedStorage.Clear();
            var ctx = new UiContext();
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(ctx);
                try
                {
                    Loop(input);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
            });
            ctx.Thread = thread;
            context = ctx;
            thread.Start();
            // Unlike the real run loop, Run returns when the loop ends, then clears subscriptions,
            // timers and static state so it can run again; an exception from the UI thread is
            // rethrown here afterwards.
            thread.Join();

            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
            lock (timers)
            {
                foreach (var t in timers)
                    t.Dispose();
                timers.Clear();
            }
            context = null;
            page = null;
            terminated = false;
            ConsoleHost.output.Flush();
            ConsoleHost.output = null;
            failure?.Throw();
        }

        static void Loop(TextReader input)
        {
            page = new ConsolePage();
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, OnAlert);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, OnActionSheet);
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, OnPrompt);
            if (terminated)
                return;

            NSApplication.SharedApplication.Delegate?.DidFinishLaunching(new NSNotification());
            var startup = Startup;
            Startup = null;
            startup?.Invoke();
            Pump(TimeSpan.FromSeconds(30), true);

            string line;
            while (!terminated && (line = input.ReadLine()) != null)
            {
                Out.WriteLine("> " + line);
                var command = line.Trim();
                if (command.Length == 0 || command.StartsWith("#"))
                    continue;
                if (command == "quit")
                    break;
                try
                {
                    page.Execute(command);
                }
                catch (Exception e)
                {
                    PrintError(e);
                }
                Pump(TimeSpan.FromSeconds(30), true);
            }
        }

        /// <summary>
        /// Runs the UI thread's queue for at most limit; with untilIdle, stops once nothing has been queued for 300 ms
        /// and no async handler is still running (timers aside).
        /// </summary>
        internal static void Pump(TimeSpan limit, bool untilIdle)
        {
            var total = Stopwatch.StartNew();
            var quiet = Stopwatch.StartNew();
            Safe(page.Refresh);
            while (!terminated && total.Elapsed < limit)
            {
                // Each item of work resets the quiet clock, and so does any counted async
                // operation still open; after 300 ms with nothing queued the pump stops, so a
                // timer firing later runs only in the next Pump.
                if (context.TryTake(out var work, 20))
                {
                    Safe(work);
                    Safe(page.Refresh);
                    quiet.Restart();
                }
                else if (context.Operations > 0)
                    quiet.Restart();
                else if (untilIdle && quiet.ElapsedMilliseconds >= 300)
                    break;
            }
        }

        static void Safe(Action work)
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                PrintError(e);
            }
        }

        internal static void PrintError(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
                e = e.InnerException;
            Out.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
        }

        internal static void Terminate()
        {
            Out.WriteLine("terminate");
            terminated = true;
        }

        internal static void PrintAlert(string kind, string title, string message, IEnumerable<string> buttons, string answer)
        {
            var sb = new StringBuilder();
            sb.AppendLine(kind + ": " + title);
            if (!string.IsNullOrEmpty(message))
                foreach (var l in message.Replace("\r", "").Split('\n'))
                    sb.AppendLine("  " + l);
            sb.Append("  buttons: " + string.Join(" | ", buttons.Where(b => b != null)) + " -> " + answer);
            Out.WriteLine(sb.ToString());
        }

        static void OnAlert(Page sender, AlertArguments args)
        {
            // Answers without waiting for a user: Accept if there is one, else Cancel; the result
            // is true only when Accept exists, where a real alert waits for a click.
            var answer = args.Accept ?? args.Cancel;
            PrintAlert("alert", args.Title, args.Message, new[] { args.Accept, args.Cancel }, answer);
            Post(() => args.SetResult(args.Accept != null));
        }

        static void OnActionSheet(Page sender, ActionSheetArguments args)
        {
            // The first button offered wins: the listed buttons, then Destruction, then Cancel.
            var choices = (args.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { args.Destruction, args.Cancel }).Where(b => b != null).ToList();
            var answer = choices.FirstOrDefault();
            PrintAlert("action sheet", args.Title, null, choices, answer);
            Post(() => args.SetResult(answer));
        }

        static void OnPrompt(Page sender, PromptArguments args)
        {
            // Accepts the initial value unchanged, or an empty string when there is none.
            var answer = args.InitialValue ?? "";
            PrintAlert("prompt", args.Title, args.Message, new[] { args.Accept, args.Cancel }, "\"" + answer + "\"");
            Post(() => args.SetResult(answer));
        }

        internal static void Post(Action action)
        {
            var ctx = context;
            if (ctx == null)
                action();
            else
                ctx.Post(_ => action(), null);
        }

        /// <summary>
        /// A one-shot timer re-armed after each tick that returns true, so ticks never overlap;
        /// they run on the UI queue captured at start.
        /// </summary>
        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var ctx = context;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                Action tick = () =>
                {
                    if (callback())
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        timer.Dispose();
                };
                if (ctx == null)
                    tick();
                else
                    ctx.Post(__ => tick(), null);
            });
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// The UI thread's queue. Async void methods started on it are counted (OperationStarted/Completed), so the
    /// console waits for their HTTP calls before the next command.
    /// </summary>
    class UiContext : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        int operations;

        public Thread Thread { get; set; }

        public int Operations
        {
            get { return Volatile.Read(ref operations); }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // Runs inline on the UI thread itself, since waiting there on its own queue would
            // never finish.
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(_ =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                }, null);
                done.Wait();
                if (error != null)
                    ExceptionDispatchInfo.Throw(error);
            }
        }

        public override void OperationStarted()
        {
            Interlocked.Increment(ref operations);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref operations);
        }

        public override SynchronizationContext CreateCopy()
        {
            // Returns the same instance so that copies taken by async code count their operations
            // in this one counter.
            return this;
        }

        public bool TryTake(out Action work, int milliseconds)
        {
            return queue.TryTake(out work, milliseconds);
        }
    }

    class ConsolePlatformServices : IPlatformServices
    {
        static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();

        public bool IsInvokeRequired
        {
            get { return ConsoleHost.Context != null && Thread.CurrentThread != ConsoleHost.Context.Thread; }
        }

        public OSAppTheme RequestedTheme
        {
            get { return OSAppTheme.Light; }
        }

        public string RuntimePlatform
        {
            get { return Device.macOS; }
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            ConsoleHost.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new ConsoleTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 9;
                case NamedSize.Small:
                    return 11;
                case NamedSize.Medium:
                    return 16;
                case NamedSize.Large:
                    return 20;
                case NamedSize.Header:
                    return 24;
                case NamedSize.Title:
                    return 22;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Caption:
                    return 10;
                default:
                    return 13;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return http.GetStreamAsync(uri, cancellationToken);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException("No isolated storage in the console");
        }

        public void OpenUriAction(Uri uri)
        {
            ConsoleHost.Out.WriteLine("open " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            ConsoleHost.StartTimer(interval, callback);
        }

        public void QuitApplication()
        {
            ConsoleHost.Terminate();
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Every view measures 100 by 20 whatever its content or constraints, where the real
            // platform measures the native control.
            return new SizeRequest(new Size(100, 20));
        }
    }

    class ConsoleTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer()
        {
            timer = new Timer(_ => ConsoleHost.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
