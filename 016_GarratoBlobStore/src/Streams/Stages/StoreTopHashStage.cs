/*
 * Reduces a stream of chunk descriptions to the highest-level chunk, stores that chunk's hash and
 * level with the report's total size as a new top-hash record, and emits the record's new Guid
 * once. The stage consumes all input before producing any output. Each push records a candidate
 * and pulls again at once. Only upstream completion starts the store call, whose result is passed
 * back into the stage through async callbacks that either push and complete or fail the stage.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Stage;
using Garrato.BlobStore.Persistence;

namespace Garrato.BlobStore.Streams.Stages;

public class StoreTopHashStage : GraphStage<FlowShape<ChunkInformation, Guid>>
{
    public StoreTopHashStage(IBlobStorePersistence blobStorePersistence, StoreReport storeReport)
    {
        BlobStorePersistence = blobStorePersistence;
        StoreReport = storeReport;
        Shape = new FlowShape<ChunkInformation, Guid>(In, Out);
    }

    private IBlobStorePersistence BlobStorePersistence { get; }
    private StoreReport StoreReport { get; }
    public override FlowShape<ChunkInformation, Guid> Shape { get; }
    private Inlet<ChunkInformation> In { get; } = new("StoreTopHashStage.In");
    private Outlet<Guid> Out { get; } = new("StoreTopHashStage.Out");

    protected override GraphStageLogic CreateLogic(Attributes inheritedAttributes)
    {
        return new Logic(this, Shape);
    }

    private class Logic : InAndOutGraphStageLogic
    {
        private readonly StoreTopHashStage _stage;
        private short _topLevel;
        private bool _initialized;
        /// <summary>
        /// If upstream finishes without any elements, the store call receives level 0 and this
        /// initial hash.
        /// </summary>
        private string _hash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";

        public Logic(StoreTopHashStage stage, Shape shape) : base(shape)
        {
            _stage = stage;
            SetHandlers(stage.In, stage.Out, this);
        }

        public override void OnPull()
        {
            if (!IsClosed(_stage.In)) Pull(_stage.In);
        }

        public override void OnPush()
        {
            var chunkInfo = Grab(_stage.In);
            // The first chunk is always taken, and after that only a strictly higher level
            // replaces it, so among chunks of equal top level the earliest wins. For example,
            // levels 0, 2, 1, 2 keep the first level-2 chunk.
            if (chunkInfo.Level > _topLevel || !_initialized)
            {
                _topLevel = chunkInfo.Level;
                _hash = chunkInfo.Hash;
                _initialized = true;
            }

            // This pull ignores downstream demand, so the whole input is drained before
            // completion.
            Pull(_stage.In);
        }

        public override void OnUpstreamFinish()
        {
            var topHashId = Guid.NewGuid();
            var success = GetAsyncCallback(() =>
            {
                Push(_stage.Out, topHashId);
                Complete(_stage.Out);
                return;
            });

            var failure = GetAsyncCallback<Exception>(exception =>
            {
                FailStage(exception ?? new Exception("Unknown error"));
                return;
            });

            // The continuation runs outside the stage and therefore only calls the async
            // callbacks. A fault passes the task's AggregateException, and a cancellation passes a
            // new TaskCanceledException.
            _stage.BlobStorePersistence.StoreTopHashAsync(topHashId, _topLevel, _hash, _stage.StoreReport.TotalSize, CancellationToken.None)
                .ContinueWith(task =>
                {
                    if (task.IsFaulted || task.IsCanceled)
                    {
                        failure((Exception?)task.Exception ?? new TaskCanceledException(task));
                        return;
                    }

                    success();
                });
        }
    }
}

public static class StoreTopHashStageExtensions
{
    public static Source<Guid, TMat> StoreTopHash<TMat>(this Source<ChunkInformation, TMat> source,
        IBlobStorePersistence blobStorePersistence, StoreReport storeReport) =>
        source.Via(new StoreTopHashStage(blobStorePersistence, storeReport));
}
