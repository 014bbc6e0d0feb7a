using System.Linq;
using Xunit;

namespace MecaBestias.Tests
{
    /// <summary>The start: loading, the title, a new game.</summary>
    public class SessionTests
    {
        [Fact]
        public void TitleShowsAfterTheStart()
        {
            using (var run = new GameRun())
            {
                run.Play("wait 300", "screen");
                var s = run.Screen();
                Assert.Contains("[button] ►  Jugar", s);
                Assert.Contains("[button] Nueva partida", s);
            }
        }
    }
}
