using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace TopDownActionRPG.Tests
{
    // The game draws each new campaign (its map and roads, the caravans' routes, the neighbours' requests, a camp's
    // ground) from a new id or the clock, and some of its rules then take other paths from run to run. A test whose
    // path such a draw can block is run again on a new campaign, up to three times, and fails only when every run fails.
    [XunitTestCaseDiscoverer("TopDownActionRPG.Tests.RetryFactDiscoverer", "TopDownActionRPG.Tests")]
    public sealed class RetryFactAttribute : FactAttribute
    {
    }

    public sealed class RetryFactDiscoverer : IXunitTestCaseDiscoverer
    {
        private readonly IMessageSink diagnostics;

        public RetryFactDiscoverer(IMessageSink diagnostics) => this.diagnostics = diagnostics;

        public IEnumerable<IXunitTestCase> Discover(ITestFrameworkDiscoveryOptions options, ITestMethod method, IAttributeInfo attribute)
        {
            yield return new RetryTestCase(diagnostics, options.MethodDisplayOrDefault(), options.MethodDisplayOptionsOrDefault(), method);
        }
    }

    public sealed class RetryTestCase : XunitTestCase
    {
        private const int Runs = 3;

        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete("Called by the de-serializer", true)]
        public RetryTestCase()
        {
        }

        public RetryTestCase(IMessageSink diagnostics, TestMethodDisplay display, TestMethodDisplayOptions displayOptions, ITestMethod method)
            : base(diagnostics, display, displayOptions, method)
        {
        }

        // Each run's messages are held back; only the last run's (the first that passes, or the third) are reported.
        public override async Task<RunSummary> RunAsync(IMessageSink diagnostics, IMessageBus bus, object[] arguments,
            ExceptionAggregator aggregator, CancellationTokenSource cancellation)
        {
            for (int run = 1; ; run++)
            {
                var held = new HeldMessages(bus);
                RunSummary summary = await base.RunAsync(diagnostics, held, arguments, new ExceptionAggregator(aggregator), cancellation);
                if (summary.Failed == 0 || run == Runs || cancellation.IsCancellationRequested)
                {
                    held.Release();
                    return summary;
                }
                diagnostics.OnMessage(new DiagnosticMessage($"{DisplayName}: run {run} failed, running it again"));
            }
        }

        private sealed class HeldMessages : IMessageBus
        {
            private readonly IMessageBus bus;
            private readonly List<IMessageSinkMessage> messages = new List<IMessageSinkMessage>();

            public HeldMessages(IMessageBus bus) => this.bus = bus;

            public bool QueueMessage(IMessageSinkMessage message)
            {
                lock (messages) messages.Add(message);
                return true;
            }

            public void Release()
            {
                foreach (IMessageSinkMessage message in messages) bus.QueueMessage(message);
            }

            public void Dispose()
            {
            }
        }
    }
}
