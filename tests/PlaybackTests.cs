/*
 * Checks loading a path of position records and playing it through the control, both with waits
 * that end on SimulationEnded and with the control's timer. Every test loads the shared slot path.
 * The tool's end position and the heights on either side of the slot show how far playback got.
 */
using System.Collections.Generic;
using System.Linq;
using CNCSim.Milling;
using ISLib.Math;
using Xunit;

namespace CNCSim.Tests
{
    /// <summary>
    /// Loading a path of position records and playing the cut, through the control.
    /// </summary>
    public class PlaybackTests
    {
        /// <summary>
        /// Down into the block at (20, 20), 3 mm deep along Y = 20 to X = 120 in two moves, then up.
        /// </summary>
        private static byte[][] slot = new byte[][]
        {
            SimHost.Record(20, 20, 5, 1),
            SimHost.Record(20, 20, -3, 2),
            SimHost.Record(70, 20, -3, 3),
            SimHost.Record(120, 20, -3, 3),
            SimHost.Record(120, 20, 5, 4)
        };

        [Fact]
        public void ToEndCutsUnderThePathAndEndsAtItsLastPoint()
        {
            using (SimHost host = new SimHost())
            {
                List<float> progress = new List<float>();
                host.Sim.SimulationUpdate += delegate(float percent) { progress.Add(percent); };
                // X is 10 and Y is 0, so every record lands 10 mm further along X; Z of 70 keeps
                // record Z measured from the 60 mm top.
                host.Sim.StartToolPosition = new Vector3(10, 0, 70);
                host.Load(slot);

                // Play returns the percent passed to SimulationEnded; the progress list gets each
                // percent from SimulationUpdate.
                Assert.Equal(100f, host.Play(PlayMode.ToEnd));

                Assert.Equal(0f, progress[0]);
                // X lands 10 mm on from the start position.
                Assert.Equal(57f, host.Height(30, 20));
                Assert.Equal(57f, host.Height(80, 20));
                // (130, 24) is 4 mm from the slot's end at (130, 20), inside the default radius of
                // 5.
                Assert.Equal(57f, host.Height(130, 24));
                Assert.Equal(60f, host.Height(80, 30));
                // The plunge lands at X = 30, so X = 24 is 6 mm from it and stays uncut.
                Assert.Equal(60f, host.Height(24, 20));
                Vector3 end = host.Sim.ToolPosition;
                // The last record, (120, 20, 5), shifted by the start position, gives (130, 20,
                // 65).
                Assert.Equal(new float[] { 130, 20, 65 }, new float[] { end.x, end.y, end.z });
            }
        }

        [Fact]
        public void ToIndexStopsOnceItsLineIsPlayed()
        {
            using (SimHost host = new SimHost())
            {
                host.Load(slot);

                Assert.Equal(100f, host.Play(PlayMode.ToIndex, 2));

                Assert.Equal(57f, host.Height(20, 20));
                Assert.Equal(60f, host.Height(100, 20));
            }
        }

        [Fact]
        public void RecordsWithoutLinesPlayWithTheirIndexAsLine()
        {
            using (SimHost host = new SimHost())
            {
                List<byte[]> records = new List<byte[]>();
                foreach (byte[] record in slot)
                    records.Add(record.Take(12).ToArray());
                host.Load(records.ToArray());

                host.Play(PlayMode.ToIndex, 2);

                // Index 2 is either the plunge or the move to X = 70. Both cut (20, 20), and
                // neither reaches X = 100, so the same heights hold either way.
                Assert.Equal(57f, host.Height(20, 20));
                Assert.Equal(60f, host.Height(100, 20));
            }
        }

        [Fact]
        public void TimerPlaybackStepsStopsAndGoesOnFromWhereItStopped()
        {
            using (SimHost host = new SimHost())
            {
                host.Load(slot);
                host.Sim.StartSimulation(PlayMode.Normal, StartMode.FromBegining);
                // Waits until the tool is below the top, which means the plunge has started.
                Assert.True(SimHost.PumpUntil(() => host.Sim.ToolPosition.z < 60));
                host.Sim.StopSimulation();
                Vector3 stopped = host.Sim.ToolPosition;
                // After the stop, a pause lets the timer fire if it is still running, so an
                // unchanged X shows that playback really halted.
                SimHost.Settle();
                Assert.Equal(stopped.x, host.Sim.ToolPosition.x);
                Assert.Equal(20f, stopped.x);

                // One step plays the next record, the move to X = 70, and cuts only up to it.
                host.Sim.SimulationNextStep();
                Assert.Equal(70f, host.Sim.ToolPosition.x);
                Assert.Equal(57f, host.Height(45, 20));
                Assert.Equal(60f, host.Height(100, 20));

                float? ended = null;
                host.Sim.SimulationEnded += delegate(float percent) { ended = percent; };
                // FromCurrent goes on from the stopped record instead of replaying from the start.
                host.Sim.StartSimulation(PlayMode.Fast, StartMode.FromCurrent);
                Assert.True(SimHost.PumpUntil(() => ended != null));
                Assert.Equal(100f, ended);
                Assert.Equal(57f, host.Height(100, 20));
                Assert.Equal(65f, host.Sim.ToolPosition.z);
            }
        }

        [Fact]
        public void DontUpdatePathLengthPlaysStepsUntilTheToolHasTravelledIt()
        {
            using (SimHost host = new SimHost())
            {
                host.Load(slot);
                host.Sim.ToolPosition = new Vector3(20, 20, 70);
                // A single step keeps playing records until the tool has travelled at least 40 mm;
                // after two records it has gone only 13 mm, so it plays a third.
                host.Sim.DontUpdatePathLength = 40;

                host.Sim.SimulationNextStep();

                // 5 + 8 + 50 mm: three records in one step.
                Assert.Equal(70f, host.Sim.ToolPosition.x);
            }
        }
    }
}
