/*
 * Checks the rules on their own: how a planet name becomes a config key, how prices are clamped,
 * and which settings in other config files count as pricing a moon elsewhere.
 */
using System.Linq;
using Xunit;

namespace UniversalMoonCostConfig.Tests
{
    // The rules the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void ConfigKeyDropsTheNumberAndCharactersNoSectionTakes()
        {
            Assert.Equal("Experimentation", Moons.ConfigKey("41 Experimentation"));
            Assert.Equal("Clover 81", Moons.ConfigKey("Clover 81"));
            Assert.Equal("81", Moons.ConfigKey(" 81 "));
            // The leading "7 " is dropped, as are '[', '=', ']' and the trailing zero-width space.
            // A number at the end of a name is kept.
            Assert.Equal("ab c", Moons.ConfigKey("7 [a=b] c\u200B"));
            Assert.Equal("", Moons.ConfigKey(null));
        }

        [Fact]
        public void PricesAreClampedOnBothPages()
        {
            var m = new Moon { Key = "Clamp", Route = new TerminalNode(), Confirm = new TerminalNode() };
            Moons.SetPrice(m, -5);
            Assert.Equal(0, m.Confirm.itemCost);
            Moons.SetPrice(m, 2000000);
            // Prices are clamped to 0 through 1000000 on both the route page and the confirm node.
            Assert.Equal(new[] { 1000000, 1000000 }, new[] { m.Route.itemCost, m.Confirm.itemCost });
        }

        [Fact]
        public void ElsewhereNeedsTheWholeNameAndAPriceWordInANumberSetting()
        {
            Host.Frames(0);   // loads the plug-ins
            var moons = new[] { "Dunes", "Ember", "Ridge", "Vow", "Vale", "Pike", "Moss", "fall" }.Select(k => new Moon { Key = k }).ToList();
            Elsewhere.Check(moons);
            // Of the eight keys, only the first four are found set in another config.
            Assert.Equal(new[] { "Dunes", "Ember", "Ridge", "Vow" }, moons.Where(m => m.SetElsewhere != null).Select(m => m.Key));
        }
    }
}
