/*
 * Tests two kit rules the map relies on. A published capability answers a query with its
 * provider's value, converted to the requested number type, or with its fallback when validation
 * refuses the value or the value falls outside the scalar range. A discovery that carries a label
 * but no dec is still charted as a node.
 */
using System.Linq;
using AshForge.NativeKit;
using Xunit;

namespace AshWorldMap.Tests
{
    /// <summary>The kit's rules that the map's jobs rest on.</summary>
    public class KitTests
    {
        [Fact]
        public void CapabilitiesFallBackWhenRefusedAndConvertBetweenNumbers()
        {
            var host = new NativeHost("kit.test", "test", null, "Kit test");
            double provided = 2.0;
            // The fallback is -1.0, validate refuses exactly 7.0, and the scalar range is 0 to 5,
            // so 2.0 passes, 7.0 is refused and 9.0 is out of range.
            host.PublishCapability("kit.test", "level", 1, () => provided, -1.0,
                validate: v => v != 7.0, scalar: v => v, scalarMin: 0.0, scalarMax: 5.0);
            // The provider returns the double 2.0; asking for a float still succeeds and yields
            // 2f.
            Assert.True(host.TryQuery("kit.test", "level", 1, out float asFloat));
            Assert.Equal(2f, asFloat);
            provided = 7.0;                       // refused by validate
            Assert.True(host.TryQuery("kit.test", "level", 1, out double value));
            Assert.Equal(-1.0, value);
            provided = 9.0;                       // outside the scalar range
            Assert.True(host.TryQuery("kit.test", "level", 1, out value));
            Assert.Equal(-1.0, value);
            // Only version 1 was published, so asking for version 2 fails rather than falling
            // back.
            Assert.False(host.TryQuery("kit.test", "level", 2, out value));
            // A string has no numeric conversion, so this query fails even though the capability
            // exists.
            Assert.False(host.TryQuery("kit.test", "level", 1, out string _));
        }

        [Fact]
        public void ADiscoveryWithoutADecIsStillCharted()
        {
            // Reset empties the map, so Assert.Single below counts only this discovery.
            Game.Reset();
            WorldMap.OnDiscovered(new { Label = "Quiet Hamlet", Description = "farmers" });
            var node = Assert.Single(WorldMap.AllNodes);
            Assert.Null(node.DecName);
            Assert.Equal("settlement", node.Kind);
            // An object with no Label is rejected by a throw, and the line after it shows no node
            // was added.
            Assert.ThrowsAny<System.Exception>(() => WorldMap.OnDiscovered(new { Name = "no label" }));
            Assert.Single(WorldMap.AllNodes);
        }
    }
}
