using System.Drawing;
using Xunit;

namespace CNCSim.Tests
{
    /// <summary>
    /// The stock's bump-mapped look and the colours a host sets.
    /// </summary>
    public class AppearanceTests
    {
        [Fact]
        public void InitializeBuildsTheBumpMappingShaders()
        {
            using (SimHost host = new SimHost())
            {
                Assert.True(host.Sim.BumpMappingSupported);
                Assert.Contains(host.Lines, line => line.StartsWith("Info: Vertex shader compiled"));
                Assert.Contains(host.Lines, line => line.StartsWith("Info: Fragment shader compiled"));
                Assert.Contains(host.Lines, line => line.StartsWith("Info: Program object link success"));
                Assert.DoesNotContain(host.Lines, line => line.StartsWith("Error"));
            }
        }

        [Fact]
        public void ToolViewColorCanBeSetBeforeAPathIsLoaded()
        {
            using (SimHost host = new SimHost())
            {
                host.Sim.ToolViewColor = Color.Red;

                host.Load(SimHost.Record(20, 20, 5), SimHost.Record(20, 20, -3));
                host.Sim.ToolViewColor = Color.Blue;
            }
        }
    }
}
