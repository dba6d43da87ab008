/*
 * Starts two string mailbox agents and prints the current managed thread id. It then maps one word
 * list through each of two `Main` functions, and waits on console input so `Main` does not return
 * right away. Run sets every static field it uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace WordPrinter
{
	internal static class MailboxDemo
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static FSharpMailboxProcessor<string> Agent1;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static FSharpMailboxProcessor<string> Agent2;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static PrintfFormat<FSharpFunc<int, Unit>, TextWriter, Unit, Unit> MainFormat;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static FSharpList<Unit> Agent1Actions;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static FSharpList<Unit> Agent2Actions;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static string UserInput;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		internal static int Tally;

		public static void Run()
		{
			// Passing null for the cancellation option is F# None, so the agent starts with the
			// default token.
			Agent1 = FSharpMailboxProcessor<string>.Start(new Main.Agent1Factory(), null);
			Agent2 = FSharpMailboxProcessor<string>.Start(new Main.Agent2Starter(), null);
			MainFormat = new PrintfFormat<FSharpFunc<int, Unit>, TextWriter, Unit, Unit, int>("[%d] main");
			PrintfModule.PrintFormatLineToTextWriter<FSharpFunc<int, Unit>>(Console.Out, Main.LogFormat).Invoke(Thread.CurrentThread.ManagedThreadId);
			// `ListModule.Map` is eager, so the function runs on "the", "quick", "brown" and "fox"
			// in that order before the second list is mapped; the resulting unit list carries no
			// data.
			Agent1Actions = ListModule.Map<string, Unit>(new Main.PostToAgent1(), FSharpList<string>.Cons("the", FSharpList<string>.Cons("quick", FSharpList<string>.Cons("brown", FSharpList<string>.Cons("fox", FSharpList<string>.Empty)))));
			Agent2Actions = ListModule.Map<string, Unit>(new Main.PostToAgent2(), FSharpList<string>.Cons("jumps", FSharpList<string>.Cons("over", FSharpList<string>.Cons("the", FSharpList<string>.Cons("lazy", FSharpList<string>.Cons("dog", FSharpList<string>.Empty))))));
			Console.WriteLine("<enter> to exit");
			// Blocks the main thread until a line is entered; without this, `Main` would return at
			// once.
			UserInput = Console.ReadLine();
		}
	}

	internal static class Program
	{
		public static void Main()
		{
			MailboxDemo.Run();
		}
	}
}
