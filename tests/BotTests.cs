using System.Diagnostics;
using Xunit;

namespace ServerWithDiscordBot.Tests
{
    // Starts the Discord stand-in and the built bot as processes, the way a user does, types lines into
    // the stand-in and reads what each of them prints.
    sealed class Run : IDisposable
    {
        public const string Owner = "299543465585278976";
        /// <summary>
        /// Static and bumped with Interlocked, so each Run gets its own port, the first one 5101,
        /// and concurrent tests don't collide.
        /// </summary>
        static int lastPort = 5100;
        public readonly List<string> Stub = new List<string>(), Bot = new List<string>();
        /// <summary>
        /// Maps each output list to the index just past its last matched line; a missing key gives
        /// 0, so the first wait scans from the start.
        /// </summary>
        readonly Dictionary<List<string>, int> read = new Dictionary<List<string>, int>();
        public readonly Process StubProcess, BotProcess;

        public Run()
        {
            var port = Interlocked.Increment(ref lastPort);
            StubProcess = Start("stubs", "DiscordStandIn.dll", Stub, port);
            Wait(Stub, "Discord stand-in on");
            BotProcess = Start("src", "ServerWithDiscordBot.dll", Bot, port);
            Wait(Bot, "Gateway     Ready");
        }

        static Process Start(string project, string dll, List<string> output, int port)
        {
            // Swaps tests/bin for the project's bin in this test's own output path, so the other
            // build is looked for under the same configuration and framework folders, e.g.
            // …/tests/bin/Debug/<framework>/ becomes …/stubs/bin/Debug/<framework>/.
            var dir = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(project, "bin"));
            var info = new ProcessStartInfo("dotnet", $"{Path.Combine(dir, dll)} {port}") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["DISCORD_API"] = $"http://127.0.0.1:{port}/api/v10/";
            info.Environment["PRO_STATUS_URL"] = $"http://127.0.0.1:{port}/status.php";
            var process = new Process { StartInfo = info };
            // Lines arrive on another thread, so adding under the list's lock matches the locking
            // in Wait.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        public void Type(string line) => StubProcess.StandardInput.WriteLine(line);

        // Waits for a line holding text, after the last line found in the same output.
        public string Wait(List<string> output, string text)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(50))
                lock (output)
                {
                    var at = output.FindIndex(read.GetValueOrDefault(output), l => l.Contains(text));
                    if (at < 0) continue;
                    // Moving past the match keeps an already matched line from satisfying a later
                    // wait, so a wait for text printed twice finds the second copy.
                    read[output] = at + 1;
                    return output[at];
                }
            // Gives up after 20 seconds and dumps all output seen, read under the lock so it
            // doesn't change while being joined.
            lock (output) throw new Xunit.Sdk.XunitException($"no \"{text}\" in:\n{string.Join("\n", output)}");
        }

        public void Say(string line, string expected)
        {
            Type(line);
            Wait(Stub, expected);
        }

        public void Dispose()
        {
            foreach (var p in new[] { BotProcess, StubProcess })
                if (p != null && !p.HasExited) p.Kill(true);
        }
    }

    public class BotTests
    {
        [Fact]
        public void LogsInAndShowsHelpAsGame()
        {
            using var run = new Run();
            run.Wait(run.Stub, "game: #help");
        }

        [Fact]
        public void WelcomesAJoiningMember()
        {
            using var run = new Run();
            run.Say("join 42", "#general: Welcome, <@42>! We're thinking to have a great time with you!");
        }

        [Fact]
        public void HiAnswersInGuildInDmAndTheOwner()
        {
            using var run = new Run();
            run.Say("42 #hi", "#general: <@42> Hi There!");
            run.Say("dm 42 #hi", "DM 42: <@42> Hi There!");
            run.Say($"{Run.Owner} #hi", $"#general: <@{Run.Owner}> Hi Master! :heart:");
        }

        [Fact]
        public void MembersPostsTheEmbedWhereAsked()
        {
            using var run = new Run();
            const string fields = " [C#: Developer1(Novice)] [Python: Member2] [Python: Member3(Got too many names)***Owner Of The Server***]";
            run.Say("42 #members", "#general: " + fields);
            run.Say("dm 42 #members", "DM 42: " + fields);
        }

        [Fact]
        public void HelpAlwaysGoesByDm()
        {
            using var run = new Run();
            run.Say("42 #help", "DM 42: ***Hi! My command prefix is*** `#` [help: Displays this message] [prostatus:");
        }

        [Fact]
        public void MentionWorksAsPrefixAndUnknownCommandIsOnlyLogged()
        {
            using var run = new Run();
            run.Say("42 <@1003> hi", "#general: <@42> Hi There!");
            var posted = run.Stub.Count;
            run.Type("42 #nope");
            run.Wait(run.Bot, "Unknown command.");
            Assert.Equal(posted, run.Stub.Count);
        }

        [Fact]
        public void OnlyTheOwnersStopEndsTheBot()
        {
            using var run = new Run();
            // A non-owner's stop must leave the bot running, which the following hi answer proves;
            // the owner's stop must end it with exit code 0 within 20 seconds.
            run.Type("42 please #stop");
            run.Say("42 #hi", "#general: <@42> Hi There!");
            run.Type($"{Run.Owner} ok #STOP now");
            Assert.True(run.BotProcess.WaitForExit(20000));
            Assert.Equal(0, run.BotProcess.ExitCode);
        }

        [Fact]
        public void ClearDeletesForModeratorsOnly()
        {
            using var run = new Run();
            run.Type("42 one");
            run.Type("42 two");
            run.Type("42 #clear 2");
            run.Wait(run.Bot, "User requires guild permission ManageMessages.");
            run.Say($"{Run.Owner} #clear 2", "#general: `owner deleted 2 messages`");
            var shown = Stopwatch.StartNew();
            // The list then holds one, two, 42's #clear 2 and the owner's #clear 2; the owner's
            // clear removes itself and the two before it, leaving one. Substring(18) drops the
            // 18-character "#general deleted: " prefix.
            Assert.Equal(new[] { "#clear 2", "#clear 2", "two" }, run.Stub.Where(l => l.StartsWith("#general deleted: ")).Select(l => l.Substring(18)).OrderBy(l => l));
            run.Wait(run.Stub, "#general deleted: `owner deleted 2 messages`");
            // The confirmation must stay shown for more than two seconds before it is deleted.
            Assert.True(shown.ElapsedMilliseconds > 2000);
            // Only one is left to delete, so the next clear removes it.
            run.Say($"{Run.Owner} #clear 1", "#general deleted: one");
            run.Wait(run.Stub, "#general: `owner deleted 1 messages`");
            run.Say($"{Run.Owner} #clear", "#general: `You need to specify the amount");
            run.Type($"{Run.Owner} #clear abc");
            run.Wait(run.Bot, "Failed to parse Int32.");
        }

        [Fact]
        public void ProStatusShowsTheStatusPage()
        {
            using var run = new Run();
            const string fields = " [Red: ```css Online```] [Blue: ```css Online```] [Yellow: ```css Offline```]";
            run.Say("42 #prostatus", "#general: " + fields);
            run.Say("dm 42 #prostatus", "DM 42: " + fields);
        }
    }
}
