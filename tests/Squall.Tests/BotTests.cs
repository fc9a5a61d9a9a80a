using System.Collections.Generic;
using System.Reflection;
using Squall.AI;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class BotTests
    {
        [Fact]
        public void ABotReachesTheFootOfAClimbBeforeHeadingUpIt()
        {
            // The stand-in NavMesh plans no climbs, so the path is laid in by hand: a corner, then a climb.
            var nav = new BotNavigator();
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            ((List<Vector3>)typeof(BotNavigator).GetField("_corners", Private).GetValue(nav)).AddRange(new[] { new Vector3(0f, 0f, 1f), new Vector3(1f, 1.5f, 1f) });
            ((List<bool>)typeof(BotNavigator).GetField("_climbs", Private).GetValue(nav)).AddRange(new[] { false, true });
            typeof(BotNavigator).GetProperty("HasPath").SetValue(nav, true);
            Vector3 way = nav.Steer(new Vector3(0f, 0f, 0.7f), 0, 0.5f, out _);
            Assert.True(way.z > 0.99f, "cut toward the climb: " + way.x + ", " + way.z);
        }
    }
}
