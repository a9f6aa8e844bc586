/*
 * Checks the per-frame history that keeps a new state only for frames where something was written.
 * Writing again at the present frame reuses its state. Writing at a later frame clones the present
 * state, so unwritten fields carry over. ValidateDupe removes a newest state that matches the one
 * before it, and frame lookups return the last state at or before the frame.
 */
using StreamingVisualize.Model;
using Xunit;

namespace StreamingVisualize.Tests
{
    public class PerFrameStateTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a fresh history.
        /// </summary>
        private readonly PerFrameState<Streamable.State> History = new PerFrameState<Streamable.State>();

        private void Write(int frame, Streamable.Status status)
        {
            // Only the status is set, so a state written at a new frame keeps every other field
            // from the state it was cloned from.
            History.GetStateForWriting(frame, null).Status = status;
        }

        [Fact]
        public void GetStateForWritingReusesTheFrameAndClonesForANewOne()
        {
            // A new history starts with one state at frame 0.
            Streamable.State first = History.GetStateForWriting(0, null);
            first.Status = Streamable.Status.LOADED;

            Assert.Same(first, History.PresentState);
            Assert.Same(first, History.GetStateForWriting(0, null));

            // Frame 7 is past the present frame 0, so a clone is added: it has the new frame
            // number, carries LOADED over and brings the count to two.
            Streamable.State next = History.GetStateForWriting(7, null);
            Assert.NotSame(first, next);
            Assert.Equal(7, next.Frame);
            Assert.Equal(Streamable.Status.LOADED, next.Status);
            Assert.Equal(2, History.StateCount);
        }

        [Fact]
        public void ValidateDupeDropsOnlyAnUnchangedNewestState()
        {
            Write(0, Streamable.Status.LOADED);
            // The frame 4 clone equals the frame 0 state apart from its frame, so ValidateDupe
            // drops it and one state is left.
            Write(4, Streamable.Status.LOADED);
            History.ValidateDupe();
            Assert.Equal(1, History.StateCount);

            // NOTLOADED differs from LOADED, so this state is kept.
            Write(6, Streamable.Status.NOTLOADED);
            History.ValidateDupe();
            Assert.Equal(2, History.StateCount);
        }

        [Fact]
        public void GetStateAtPicksTheLastStateAtOrBeforeTheFrame()
        {
            // With the initial frame 0 state, the states sit at frames 0, 2, 5 and 9, at indices 0
            // to 3.
            Write(2, Streamable.Status.LOADREQUESTED);
            Write(5, Streamable.Status.LOADED);
            Write(9, Streamable.Status.NOTLOADED);

            // Frame -1 precedes every state, so the index is -1 and the state is null; frame 1
            // falls back to the frame 0 state; frame 8 gets the frame 5 state; and frame 100 gets
            // the last one.
            Assert.Equal(-1, History.GetStateIndexAt(-1));
            Assert.Null(History.GetStateAt(-1));
            Assert.Equal(0, History.GetStateIndexAt(1));
            Assert.Equal(1, History.GetStateIndexAt(2));
            Assert.Equal(Streamable.Status.LOADED, History.GetStateAt(8).Status);
            Assert.Equal(3, History.GetStateIndexAt(100));
        }
    }
}
