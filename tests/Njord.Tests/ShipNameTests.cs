using System;
using System.Linq;
using Njord.Core;
using UnityEngine;
using Xunit;

namespace Njord.Tests
{
    public class ShipNameTests
    {
        /// <summary>Spawns a Karve off the coast at z and returns her (the hull nearest the player).</summary>
        internal static Ship SpawnKarve(float z)
        {
            TestWorld.Run(FormattableString.Invariant($"/goto 50 30 {z}"), "/spawn Karve", "/wait 0.5");
            Vector3 at = NjordHost.World.Player.transform.position;
            return UnityEngine.Object.FindObjectsOfType<Ship>().OrderBy(s => Vector3.Distance(s.transform.position, at)).First();
        }

        /// <summary>Puts the player on her deck a metre forward of her helm and has him look at it.</summary>
        internal static void StandAtHelm(Ship ship)
        {
            Vector3 p = ship.m_shipControlls.transform.position + ship.transform.forward + Vector3.up;
            TestWorld.Run(FormattableString.Invariant($"/goto {p.x:0.00} {p.y:0.00} {p.z:0.00}"), "/wait 1", "/look rudder");
        }

        [Fact]
        public void Alt_use_at_her_helm_names_her_and_her_hover_shows_the_name()
        {
            Ship ship = SpawnKarve(-560f);
            try
            {
                StandAtHelm(ship);
                TestWorld.Run("/use alt");
                Assert.True(TextInput.IsVisible());
                Assert.Null(NjordHost.World.Player.GetControlledShip());   // the helm is not taken

                string hover = TestWorld.Run("/type Sea Wolf", "/hover");
                Assert.Equal("Sea Wolf", ship.GetComponent<ZNetView>().GetZDO().GetString(NjordShipName.ZdoKey, ""));
                Assert.Contains("Hover name: Sea Wolf", hover);
                string[] text = hover.Split('\n').SkipWhile(l => l != "Hover text:").Skip(1).ToArray();
                Assert.Equal("  <color=#E6CC80><b>Sea Wolf</b></color>", text[0]);
                Assert.Contains("] Rename", text.Last());

                // A plain use still takes the helm.
                TestWorld.Run("/use");
                Assert.Same(ship, NjordHost.World.Player.GetControlledShip());
                TestWorld.Run("/key Space");

                // Within reach of her helm but in the water beside her, not aboard: alt-use opens nothing.
                Vector3 side = ship.m_shipControlls.transform.position + ship.transform.right * 3f;
                TestWorld.Run(FormattableString.Invariant($"/goto {side.x:0.00} 30 {side.z:0.00}"), "/wait 0.5", "/look rudder", "/use alt");
                Assert.False(TextInput.IsVisible());
            }
            finally { ZNetScene.instance.Destroy(ship.gameObject); }
        }

        [Fact]
        public void Sanitize_drops_brackets_and_control_characters_and_keeps_at_most_24()
        {
            Assert.Equal("bStorm/b", NjordShipName.Sanitize("<b>Storm</b>"));
            Assert.Equal("SeaWolf", NjordShipName.Sanitize("Sea\tWolf\r\n"));
            Assert.Equal(new string('x', 24), NjordShipName.Sanitize("<<>>" + new string('x', 30)));
            // Cut at 24, then trimmed: a space at the cut is dropped.
            Assert.Equal(new string('x', 23), NjordShipName.Sanitize(new string('x', 23) + "  tail"));
            Assert.Equal("", NjordShipName.Sanitize(null));
        }
    }
}
