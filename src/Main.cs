/*
 * Runs two string mailbox agents that log each message they receive, with the thread id and a
 * running count, then pause for 100 ms before taking the next message. Agent1 keeps its count in
 * one shared ref cell and loops through an endless While. Agent2 carries its count as a plain int,
 * and each iteration calls ReceiveLoop again with count + 1. Both loops run the same chain:
 * Receive, bind the message to a handler that prints it, Sleep(100), then bind to an idle step
 * that prints "agentN ...". The nested wrapper classes adapt the curried printf function so that
 * three arguments can be applied in one InvokeFast call.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using IntPrinter = Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>;
using StringIntPrinter = Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>>;
using MessagePrinter = Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.FSharpFunc<int, Microsoft.FSharp.Core.Unit>>>;

public static class Main
{
  /// <summary>
  /// Each access reads WordPrinter.MailboxDemo.Agent1, so PostToAgent1 always posts to whatever
  /// instance that member returns.
  /// </summary>
  public static FSharpMailboxProcessor<string> agent1
  {
    get { return WordPrinter.MailboxDemo.Agent1; }
  }

  public static FSharpMailboxProcessor<string> agent2
  {
    get { return WordPrinter.MailboxDemo.Agent2; }
  }

  /// <summary>
  /// Builds one Agent2 iteration from the running count. Delay defers the Receive until the async
  /// actually runs, so Agent2Idle can call this recursively without building the next iteration
  /// ahead of time.
  /// </summary>
  internal static FSharpAsync<T> ReceiveLoop<T>(FSharpMailboxProcessor<string> inbox, int count)
  {
    return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<T>(new Agent2ReceiveLoopBody<T>(inbox, count));
  }

  internal static PrintfFormat<IntPrinter, TextWriter, Unit, Unit> LogFormat
  {
    get { return WordPrinter.MailboxDemo.MainFormat; }
  }

  internal static FSharpList<Unit> Agent1Actions
  {
    get { return WordPrinter.MailboxDemo.Agent1Actions; }
  }

  internal static FSharpList<Unit> Agent2Actions
  {
    get { return WordPrinter.MailboxDemo.Agent2Actions; }
  }

  internal static string UserInput
  {
    get { return WordPrinter.MailboxDemo.UserInput; }
  }

  /// <summary>
  /// Condition for Agent1's While loop. It always returns true, so the loop only ends if the async
  /// itself is stopped or faults.
  /// </summary>
  internal sealed class TruePredicate : FSharpFunc<Unit, bool>
  {
    public override bool Invoke(Unit unitVar)
    {
      return true;
    }
  }

  /// <summary>
  /// Innermost layer of the printer wrapper chain: it passes the final int argument, the total, on
  /// to the curried printer.
  /// </summary>
  internal sealed class IntForwarder : IntPrinter
  {
    public IntPrinter Inner;

    internal IntForwarder(IntPrinter inner)
    {
      Inner = inner;
    }

    public override Unit Invoke(int value)
    {
      return Inner.Invoke(value);
    }
  }

  internal sealed class StringArgBinder : StringIntPrinter
  {
    public StringIntPrinter Inner;

    internal StringArgBinder(StringIntPrinter inner)
    {
      Inner = inner;
    }

    public override IntPrinter Invoke(string message)
    {
      return new IntForwarder(Inner.Invoke(message));
    }
  }

  /// <summary>
  /// Outer wrapper handed to InvokeFast. Invoking it with the thread id returns a StringArgBinder,
  /// which then takes the message and returns an IntForwarder for the total.
  /// </summary>
  internal sealed class IntArgBinder : MessagePrinter
  {
    public MessagePrinter Inner;

    internal IntArgBinder(MessagePrinter inner)
    {
      Inner = inner;
    }

    public override StringIntPrinter Invoke(int threadId)
    {
      return new StringArgBinder(Inner.Invoke(threadId));
    }
  }

  /// <summary>
  /// Runs after Agent1's 100 ms pause. It prints the thread id again and returns Zero, so control
  /// goes back to the While loop for the next receive.
  /// </summary>
  internal sealed class Agent1Idle : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public override FSharpAsync<Unit> Invoke(Unit unitVar)
    {
      var format = new PrintfFormat<IntPrinter, TextWriter, Unit, Unit, int>("[%d] agent1 ...");
      // The thread id is read at print time, so this line can show a different id from the
      // "received" line if the code resumes on another thread after the Sleep.
      PrintfModule.PrintFormatLineToTextWriter<IntPrinter>(Console.Out, format).Invoke(Thread.CurrentThread.ManagedThreadId);
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
    }
  }

  /// <summary>
  /// Async body that runs computation and then hands its unit result to binder. Agent1 uses it to
  /// chain Sleep(100) into Agent1Idle.
  /// </summary>
  internal sealed class UnitBindContinuation : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
    public FSharpAsync<Unit> computation;
    public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

    internal UnitBindContinuation(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
    {
      this.computation = computation;
      this.binder = binder;
    }

    public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
    {
      return AsyncPrimitives.Bind<Unit, Unit>(ctxt, computation, binder);
    }
  }

  internal sealed class Agent1ReceiveHandler : FSharpFunc<string, FSharpAsync<Unit>>
  {
    /// <summary>
    /// Ref cell shared with Agent1ReceiveStep and Agent1ReceiveLoop, so every iteration adds to the
    /// same counter.
    /// </summary>
    public FSharpRef<int> count;

    internal Agent1ReceiveHandler(FSharpRef<int> count)
    {
      this.count = count;
    }

    public override FSharpAsync<Unit> Invoke(string message)
    {
      // The increment comes before printing, so the first message shows total=1, the second
      // total=2, and so on.
      count.contents = count.contents + 1;
      var format = new PrintfFormat<MessagePrinter, TextWriter, Unit, Unit, Tuple<int, string, int>>("[%d] agent1 received %A, total=%d messages");
      MessagePrinter printer = PrintfModule.PrintFormatLineToTextWriter<MessagePrinter>(Console.Out, format);
      // Applies thread id, message and total in one call. %A formats the string message, so it is
      // printed with quotes.
      FSharpFunc<int, string>.InvokeFast<int, Unit>(new IntArgBinder(printer), Thread.CurrentThread.ManagedThreadId, message, count.contents);
      FSharpAsync<Unit> pause = FSharpAsync.Sleep(100);
      // Returns an async that sleeps 100 ms and then runs Agent1Idle. The next Receive therefore
      // waits until both the pause and the idle print are done.
      return AsyncPrimitives.MakeAsync<Unit>(new UnitBindContinuation(pause, new Agent1Idle()));
    }
  }

  internal sealed class StringBindContinuation : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
  {
    public FSharpAsync<string> computation;
    public FSharpFunc<string, FSharpAsync<Unit>> binder;

    internal StringBindContinuation(FSharpAsync<string> computation, FSharpFunc<string, FSharpAsync<Unit>> binder)
    {
      this.computation = computation;
      this.binder = binder;
    }

    public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt)
    {
      return AsyncPrimitives.Bind<Unit, string>(ctxt, computation, binder);
    }
  }

  internal sealed class Agent1ReceiveStep : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public FSharpMailboxProcessor<string> inbox;
    public FSharpRef<int> count;

    internal Agent1ReceiveStep(FSharpMailboxProcessor<string> inbox, FSharpRef<int> count)
    {
      this.inbox = inbox;
      this.count = count;
    }

    public override FSharpAsync<Unit> Invoke(Unit unitVar)
    {
      // A null timeout argument is F#'s None, so Receive waits with no timeout until a message
      // arrives.
      FSharpAsync<string> receive = inbox.Receive(null);
      return AsyncPrimitives.MakeAsync<Unit>(new StringBindContinuation(receive, new Agent1ReceiveHandler(count)));
    }
  }

  internal sealed class Agent1ReceiveLoop : FSharpFunc<Unit, FSharpAsync<Unit>>
  {
    public FSharpMailboxProcessor<string> inbox;
    public FSharpRef<int> count;

    internal Agent1ReceiveLoop(FSharpMailboxProcessor<string> inbox, FSharpRef<int> count)
    {
      this.inbox = inbox;
      this.count = count;
    }

    public override FSharpAsync<Unit> Invoke(Unit unitVar)
    {
      // Delay wraps the step so that a fresh Receive is created on each pass of the While loop.
      return ExtraTopLevelOperators.DefaultAsyncBuilder.While(new TruePredicate(), ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Agent1ReceiveStep(inbox, count)));
    }
  }

  internal sealed class Agent1Factory : FSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>
  {
    public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<string> inbox)
    {
      // The counter is created once per inbox when the factory is invoked, so it is not shared
      // between separate agents built from this factory.
      FSharpRef<int> count = new FSharpRef<int>(0);
      return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new Agent1ReceiveLoop(inbox, count));
    }
  }

  internal sealed class IntRelay : IntPrinter
  {
    public IntPrinter Inner;

    internal IntRelay(IntPrinter inner)
    {
      Inner = inner;
    }

    public override Unit Invoke(int value)
    {
      return Inner.Invoke(value);
    }
  }

  internal sealed class StringArgRelay : StringIntPrinter
  {
    public StringIntPrinter Inner;

    internal StringArgRelay(StringIntPrinter inner)
    {
      Inner = inner;
    }

    public override IntPrinter Invoke(string message)
    {
      return new IntRelay(Inner.Invoke(message));
    }
  }

  /// <summary>
  /// Same wrapper chain as IntArgBinder, used by Agent2's handler.
  /// </summary>
  internal sealed class IntArgRelay : MessagePrinter
  {
    public MessagePrinter Inner;

    internal IntArgRelay(MessagePrinter inner)
    {
      Inner = inner;
    }

    public override StringIntPrinter Invoke(int threadId)
    {
      return new StringArgRelay(Inner.Invoke(threadId));
    }
  }

  /// <summary>
  /// Agent2's step after the pause. It prints, then continues by recursing into ReceiveLoop with
  /// count + 1 in place of looping.
  /// </summary>
  internal sealed class Agent2Idle<T> : FSharpFunc<Unit, FSharpAsync<T>>
  {
    public FSharpMailboxProcessor<string> inbox;
    public int count;

    internal Agent2Idle(FSharpMailboxProcessor<string> inbox, int count)
    {
      this.inbox = inbox;
      this.count = count;
    }

    public override FSharpAsync<T> Invoke(Unit unitVar)
    {
      var format = new PrintfFormat<IntPrinter, TextWriter, Unit, Unit, int>("[%d] agent2 ...");
      PrintfModule.PrintFormatLineToTextWriter<IntPrinter>(Console.Out, format).Invoke(Thread.CurrentThread.ManagedThreadId);
      // Passes count + 1 to match the total the handler just printed. For example, with count 0 it
      // prints total=1, and the next iteration starts with count 1.
      return ReceiveLoop<T>(inbox, count + 1);
    }
  }

  /// <summary>
  /// Generic form of UnitBindContinuation, so Agent2's Sleep can bind to a continuation whose
  /// result type is T.
  /// </summary>
  internal sealed class GenericBindContinuation<T> : FSharpFunc<AsyncActivation<T>, AsyncReturn>
  {
    public FSharpAsync<Unit> computation;
    public FSharpFunc<Unit, FSharpAsync<T>> binder;

    internal GenericBindContinuation(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<T>> binder)
    {
      this.computation = computation;
      this.binder = binder;
    }

    public override AsyncReturn Invoke(AsyncActivation<T> ctxt)
    {
      return AsyncPrimitives.Bind<T, Unit>(ctxt, computation, binder);
    }
  }

  internal sealed class Agent2ReceiveHandler<T> : FSharpFunc<string, FSharpAsync<T>>
  {
    public FSharpMailboxProcessor<string> inbox;
    public int count;

    internal Agent2ReceiveHandler(FSharpMailboxProcessor<string> inbox, int count)
    {
      this.inbox = inbox;
      this.count = count;
    }

    public override FSharpAsync<T> Invoke(string message)
    {
      var format = new PrintfFormat<MessagePrinter, TextWriter, Unit, Unit, Tuple<int, string, int>>("[%d] agent2 received %A, total=%d messages");
      MessagePrinter printer = PrintfModule.PrintFormatLineToTextWriter<MessagePrinter>(Console.Out, format);
      // Prints count + 1 without changing the field. The increment is carried forward only through
      // Agent2Idle's call to ReceiveLoop.
      FSharpFunc<int, string>.InvokeFast<int, Unit>(new IntArgRelay(printer), Thread.CurrentThread.ManagedThreadId, message, count + 1);
      FSharpAsync<Unit> pause = FSharpAsync.Sleep(100);
      // Sleeps 100 ms, then runs Agent2Idle with the count this iteration started with.
      return AsyncPrimitives.MakeAsync<T>(new GenericBindContinuation<T>(pause, new Agent2Idle<T>(inbox, count)));
    }
  }

  /// <summary>
  /// Binds the received string to Agent2ReceiveHandler within an async of type T.
  /// </summary>
  internal sealed class StringBindStep<T> : FSharpFunc<AsyncActivation<T>, AsyncReturn>
  {
    public FSharpAsync<string> computation;
    public FSharpFunc<string, FSharpAsync<T>> binder;

    internal StringBindStep(FSharpAsync<string> computation, FSharpFunc<string, FSharpAsync<T>> binder)
    {
      this.computation = computation;
      this.binder = binder;
    }

    public override AsyncReturn Invoke(AsyncActivation<T> ctxt)
    {
      return AsyncPrimitives.Bind<T, string>(ctxt, computation, binder);
    }
  }

  /// <summary>
  /// Delayed body of one Agent2 iteration. It waits for a message with no timeout and then passes
  /// the message to the handler.
  /// </summary>
  internal sealed class Agent2ReceiveLoopBody<T> : FSharpFunc<Unit, FSharpAsync<T>>
  {
    public FSharpMailboxProcessor<string> inbox;
    public int count;

    internal Agent2ReceiveLoopBody(FSharpMailboxProcessor<string> inbox, int count)
    {
      this.inbox = inbox;
      this.count = count;
    }

    public override FSharpAsync<T> Invoke(Unit unitVar)
    {
      FSharpAsync<string> receive = inbox.Receive(null);
      return AsyncPrimitives.MakeAsync<T>(new StringBindStep<T>(receive, new Agent2ReceiveHandler<T>(inbox, count)));
    }
  }

  internal sealed class Agent2Starter : FSharpFunc<FSharpMailboxProcessor<string>, FSharpAsync<Unit>>
  {
    public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<string> inbox)
    {
      // Starts Agent2's recursion with count 0, so its first printed total is 1.
      return ReceiveLoop<Unit>(inbox, 0);
    }
  }

  /// <summary>
  /// Posts the string to agent1 and returns, without waiting for the agent to process it.
  /// </summary>
  internal sealed class PostToAgent1 : FSharpFunc<string, Unit>
  {
    public override Unit Invoke(string message)
    {
      agent1.Post(message);
      // null is F#'s unit value, so this is the function's unit result.
      return null;
    }
  }

  internal sealed class PostToAgent2 : FSharpFunc<string, Unit>
  {
    public override Unit Invoke(string message)
    {
      // Same as PostToAgent1, but the target is agent2.
      agent2.Post(message);
      return null;
    }
  }
}
