// Stands in for DispatcherEventLoopGroup and WorkerEventLoopGroup of the package DotNetty.Transport.Libuv
// (not served). Both hand on to a MultithreadEventLoopGroup of the DotNetty 0.7.6 socket transport.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DotNetty.Common.Concurrency;
using DotNetty.Transport.Channels;

namespace DotNetty.Transport.Libuv
{
    /// <summary>An event loop group that hands every call on to a socket-transport MultithreadEventLoopGroup.</summary>
    public abstract class SocketTransportEventLoopGroup : AbstractEventExecutorGroup, IEventLoopGroup
    {
        private readonly MultithreadEventLoopGroup _group;

        protected SocketTransportEventLoopGroup(MultithreadEventLoopGroup group)
        {
            _group = group;
        }

        public override bool IsShutdown => _group.IsShutdown;

        public override bool IsTerminated => _group.IsTerminated;

        public override bool IsShuttingDown => _group.IsShuttingDown;

        public override Task TerminationCompletion => _group.TerminationCompletion;

        public new IEnumerable<IEventLoop> Items => _group.Items;

        public override IEventExecutor GetNext() => _group.GetNext();

        IEventLoop IEventLoopGroup.GetNext() => ((IEventLoopGroup)_group).GetNext();

        public Task RegisterAsync(IChannel channel) => _group.RegisterAsync(channel);

        public override Task ShutdownGracefullyAsync(TimeSpan quietPeriod, TimeSpan timeout) => _group.ShutdownGracefullyAsync(quietPeriod, timeout);

        protected override IEnumerable<IEventExecutor> GetItems() => _group.Items;
    }

    /// <summary>The accepting group: one socket-transport event loop.</summary>
    public sealed class DispatcherEventLoopGroup : SocketTransportEventLoopGroup
    {
        public DispatcherEventLoopGroup() : base(new MultithreadEventLoopGroup(1))
        {
        }
    }

    /// <summary>The group that serves the accepted channels: socket-transport event loops, one per core.</summary>
    public sealed class WorkerEventLoopGroup : SocketTransportEventLoopGroup
    {
        public WorkerEventLoopGroup(DispatcherEventLoopGroup dispatcher) : base(new MultithreadEventLoopGroup())
        {
        }
    }
}
