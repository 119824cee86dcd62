/*
 * Checks the boundary values of the pure policy functions for city defense, town routing and guard
 * healing, with no scene involved.
 */
using Xunit;

namespace OpenCierzo.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void CityDefenseBands()
        {
            // Only the last argument changes here: -1 is not an intruder but -1.01 is. With the
            // fifth argument set to true, even -5 is not an intruder.
            Assert.False(CityDefensePolicy.Intruder(true, true, true, true, false, -1f));
            Assert.True(CityDefensePolicy.Intruder(true, true, true, true, false, -1.01f));
            Assert.False(CityDefensePolicy.Intruder(true, true, true, true, true, -5f));
            Assert.False(CityDefensePolicy.CanEngage(true, false, false));
            // An outward move of 0.5 from -1 is cut to 0.2, from -0.5 it is cut to 0, and a
            // negative move of -3 passes through unchanged.
            Assert.Equal(.2f, CityDefensePolicy.AllowedOutwardMove(-1f, .5f), 4);
            Assert.Equal(0f, CityDefensePolicy.AllowedOutwardMove(-.5f, .5f));
            Assert.Equal(-3f, CityDefensePolicy.AllowedOutwardMove(0f, -3f));
        }

        [Fact]
        public void TownRouteBands()
        {
            Assert.True(TownRoutePolicy.UseContinuousTown(false, -.1f, 10f, 100f));
            // The second and fourth arguments are held at 63 and 37 while the third goes from 0 to
            // 0.1, and that alone flips the result.
            Assert.True(TownRoutePolicy.UseContinuousTown(false, 63f, 0f, 37f));
            Assert.False(TownRoutePolicy.UseContinuousTown(false, 63f, .1f, 37f));
            // With the first argument true, 75 is accepted and 76 is refused, all other arguments
            // being equal.
            Assert.True(TownRoutePolicy.UseContinuousTown(true, 75f, 5f, 42f));
            Assert.False(TownRoutePolicy.UseContinuousTown(true, 76f, 5f, 42f));
            Assert.True(TownRoutePolicy.UseTown(false, -1.5f, 5f, false));
            Assert.False(TownRoutePolicy.UseTown(true, 0f, 5f, true));
            // A transfer is accepted at ±0.6 but not at 0.61.
            Assert.True(TownRoutePolicy.ValidTransfer(.6f, -.6f));
            Assert.False(TownRoutePolicy.ValidTransfer(.61f, 0f));
            Assert.True(TownRoutePolicy.AtPost(.65f, .8f));
            Assert.False(TownRoutePolicy.RecoveryArrived(.3f, 0f));
        }

        [Fact]
        public void GuardRecoveryHealsOnlyAfterTheQuietDelay()
        {
            var recovery = new CityGuardRecovery();
            float healed = 0;
            // Ticks every half second from 0 through 59.5, and none of them heals.
            for (float t = 0; t <= 59.5f; t += .5f) healed += recovery.Tick(t, true, true, 50, 100);
            Assert.Equal(0f, healed);
            // At 60.5 the quiet delay has passed, and one tick heals 0.1.
            Assert.Equal(.1f, recovery.Tick(60.5f, true, true, 50, 100), 4);
            // A false second argument heals nothing, and the tick after it heals nothing either,
            // because the quiet timer has been restarted.
            Assert.Equal(0f, recovery.Tick(61f, false, true, 50, 100));
            Assert.Equal(0f, recovery.Tick(61.5f, true, true, 50, 100));
            // A gap over one second restarts the quiet timer too.
            Assert.Equal(0f, recovery.Tick(70f, true, true, 50, 100));
        }
    }
}
