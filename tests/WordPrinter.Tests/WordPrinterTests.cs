/*
 * Tests a console program whose two F# mailbox agents each print a line per word they receive. The
 * end-to-end tests start the built program under dotnet, capture its output, and end it either
 * with a blank line or by closing its input. The agent tests run each agent body in-process, with
 * Console output redirected to a synchronized writer. Both poll the captured text with
 * Pieces.Count until the expected counts appear or a 30-second deadline passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;

namespace WordPrinter.Tests
{
	public class StartTests
	{
		private static Process StartProgram()
		{
			var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
			// The assembly that holds MailboxDemo is passed to dotnet as the program to run.
			info.ArgumentList.Add(typeof(MailboxDemo).Assembly.Location);
			return Process.Start(info);
		}

		[Fact]
		public void EnterEndsTheProgramAfterEachWordReachedItsAgent()
		{
			var output = new StringBuilder();
			using Process program = StartProgram();
			program.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
			program.BeginOutputReadLine();
			// The two agents' lines interleave mid-line, so only pieces of them are looked for.
			DateTime deadline = DateTime.UtcNow.AddSeconds(30);
			while (DateTime.UtcNow < deadline)
			{
				string text;
				lock (output) text = output.ToString();
				// Nine words are expected in all, split 4 and 5, with "the" counted twice. The
				// blank line is sent only after all nine "..." lines are seen, or once the
				// deadline passes, in which case the asserts below fail.
				if (Pieces.Count(text, "] agent1 ...") == 4 && Pieces.Count(text, "] agent2 ...") == 5) break;
				Thread.Sleep(20);
			}
			program.StandardInput.WriteLine();
			Assert.True(program.WaitForExit(30000));
			// A WaitForExit call with no timeout also waits for the asynchronous output reader to
			// drain, so the whole output is captured before it is read.
			program.WaitForExit();
			string all = output.ToString();
			Assert.Equal(0, program.ExitCode);
			// The output must begin with a tagged "main" line.
			Assert.Matches(@"^\[\d+\] main\n", all);
			Assert.Contains("<enter> to exit", all);
			Assert.Equal(4, Pieces.Count(all, "] agent1 ..."));
			Assert.Equal(5, Pieces.Count(all, "] agent2 ..."));
			Assert.Equal(4, Pieces.Count(all, "] agent1 received "));
			Assert.Equal(5, Pieces.Count(all, "] agent2 received "));
			Assert.Equal(2, Pieces.Count(all, "\"the\""));
			foreach (string word in new[] { "quick", "brown", "fox", "jumps", "over", "lazy", "dog" })
				Assert.Contains("\"" + word + "\"", all);
		}

		[Fact]
		public void InputThatEndsEndsTheProgram()
		{
			using Process program = StartProgram();
			// Closing stdin gives the program end of input without ever sending a line.
			program.StandardInput.Close();
			Assert.True(program.WaitForExit(30000));
			Assert.Equal(0, program.ExitCode);
		}
	}

	public class AgentTests
	{
		[Theory]
		[InlineData("agent1")]
		[InlineData("agent2")]
		public void EachMessageRaisesTheTotalByOne(string agent)
		{
			// Both nested types serve as the mailbox body function, so one test covers both
			// agents.
			FSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>> body = agent == "agent1" ? new Main.Agent1Factory() : new Main.Agent2Starter();
			TextWriter console = Console.Out;
			var written = new StringWriter();
			TextWriter output = TextWriter.Synchronized(written);
			// Console.SetOut affects the whole process, so the original writer is put back in
			// finally.
			Console.SetOut(output);
			try
			{
				using FSharpMailboxProcessor<string> mailbox = FSharpMailboxProcessor<string>.Start(body, null);
				foreach (string word in new[] { "the", "quick", "brown" })
					mailbox.Post(word);
				DateTime deadline = DateTime.UtcNow.AddSeconds(30);
				// Each word produces one "..." line, so three of them mean all three posts were
				// handled.
				while (Pieces.Count(Text(output, written), "] " + agent + " ...") < 3 && DateTime.UtcNow < deadline)
					Thread.Sleep(20);
			}
			finally
			{
				Console.SetOut(console);
			}
			// Thread ids vary between runs, so the bracketed number at the start of each line
			// becomes "[id]". Multiline makes ^ match at the start of every line.
			string[] lines = Regex.Replace(Text(output, written), @"^\[\d+\]", "[id]", RegexOptions.Multiline).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(new[]
			{
				"[id] " + agent + " received \"the\", total=1 messages", "[id] " + agent + " ...",
				"[id] " + agent + " received \"quick\", total=2 messages", "[id] " + agent + " ...",
				"[id] " + agent + " received \"brown\", total=3 messages", "[id] " + agent + " ...",
			}, lines);
		}

		// A synchronized writer locks on itself, so reading under that lock sees whole writes.
		private static string Text(TextWriter output, StringWriter written)
		{
			lock (output) return written.ToString();
		}
	}

	internal static class Pieces
	{
		internal static int Count(string text, string piece)
		{
			// Escape makes brackets and dots match literally, and matches never overlap.
			return Regex.Matches(text, Regex.Escape(piece)).Count;
		}
	}
}
