/*
 * Replaces xUnit's default framework with one whose executor runs each test collection on a single
 * background STA thread that pumps messages. The static Ui context is created once, when the class
 * is first used. Each collection run is posted to that context, and a TaskCompletionSource carries
 * its result or exception back to xUnit.
 */
using System.Reflection;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("FatturaPA.Tests.UiThreadFramework", "FatturaPA.Tests")]

namespace FatturaPA.Tests;

/// <summary>
/// Runs every test on one thread that pumps Windows Forms messages. Mono's WinForms posts the
/// continuations of async handlers to the thread of its first synchronization context, so forms
/// opened by tests on other threads would never see their awaits finish.
/// </summary>
public sealed class UiThreadFramework(IMessageSink sink) : XunitTestFramework(sink)
{
    static readonly SynchronizationContext Ui = Start();

    static SynchronizationContext Start()
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The context is created and assigned on the new thread so it belongs to that thread.
            // ready.Set comes afterwards, so the caller never reads null.
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            ready.Set();
            // The loop never ends. IsBackground lets the process exit anyway, and Sleep keeps idle
            // polling from spinning a core.
            while (true) { Application.DoEvents(); Thread.Sleep(5); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the thread has set the context, which is why context! is non-null on
        // return.
        ready.Wait();
        return context!;
    }

    protected override ITestFrameworkExecutor CreateExecutor(AssemblyName name) => new Executor(name, SourceInformationProvider, DiagnosticMessageSink);

    sealed class Executor(AssemblyName name, ISourceInformationProvider source, IMessageSink sink) : XunitTestFrameworkExecutor(name, source, sink)
    {
        protected override async void RunTestCases(IEnumerable<IXunitTestCase> testCases, IMessageSink executionSink, ITestFrameworkExecutionOptions options)
        {
            using var runner = new Runner(TestAssembly, testCases, DiagnosticMessageSink, executionSink, options);
            await runner.RunAsync();
        }
    }

    sealed class Runner(ITestAssembly assembly, IEnumerable<IXunitTestCase> testCases, IMessageSink diagnostics, IMessageSink executionSink, ITestFrameworkExecutionOptions options)
        : XunitTestAssemblyRunner(assembly, testCases, diagnostics, executionSink, options)
    {
        protected override Task<RunSummary> RunTestCollectionAsync(IMessageBus bus, ITestCollection collection, IEnumerable<IXunitTestCase> testCases, CancellationTokenSource cancellation)
        {
            var done = new TaskCompletionSource<RunSummary>();
            Ui.Post(async _ =>
            {
                // The posted lambda is async void, so faults must go into done or they would be
                // lost. Without this, the runner would never see a failure.
                try { done.SetResult(await base.RunTestCollectionAsync(bus, collection, testCases, cancellation)); }
                catch (Exception error) { done.SetException(error); }
            }, null);
            return done.Task;
        }
    }
}
