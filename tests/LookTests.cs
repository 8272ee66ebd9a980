/*
 * Checks how a placed bubble looks and sounds. It covers the force field's size, its fuel-driven
 * tint and refraction, when it hides, how overlapping domes are clipped, the highlight, the glow
 * and the sound volume. Each test builds bubbles through Host, changes fuel, stations or config,
 * then advances frames so the bubble's per-frame updates run before the asserts. Meshes are read
 * back from the HB_ForceField child, whose shared mesh the bubble replaces when it clips.
 */
using System.Linq;
using BepInEx.Logging;
using HomeBubble.Bubble;
using UnityEngine;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J7 the force field's look; J8 highlight, glow and sound.</summary>
    public class LookTests
    {
        /// <summary>
        /// The default tint, the same colour the load test reads from the prefab.
        /// </summary>
        private static readonly Color Tint = new Color32(0x4D, 0xB8, 0xFF, 0xFF);

        private static Transform Field(Component zone) => zone.transform.Find("HB_ForceField");

        /// <summary>
        /// The shared mesh is what clipping swaps out per bubble, so this reads the current
        /// geometry, not the prefab's.
        /// </summary>
        private static Mesh FieldMesh(Component zone) => Field(zone).GetComponent<MeshFilter>().sharedMesh;

        [Fact]
        public void TheFieldSpansTheDomeAndReddensAsFuelDrops()
        {
            // A max fuel of 10 makes SetFuel(5) exactly half.
            using var host = new Host("[Bubble]\nMaxFuel = 10\n");
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            Transform field = Field(zone);
            ShieldGenerator shield = Host.Generator(zone);
            Assert.Equal(shield.m_shieldDome.transform.position, field.position);
            // The trader's sphere has a radius of 0.5, the dome one of 24 m.
            Assert.Equal(48f, field.localScale.x, 4);
            Material material = field.GetComponent<MeshRenderer>().sharedMaterial;
            Material shell = field.Find("HB_Shell").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(Tint.ToString(), material.GetColor("_Color").ToString());

            // Half the fuel: the look eases there, half the way from full to empty a second.
            shield.SetFuel(5f);
            // The look moves half the full-to-empty range per second toward the half-fuel target.
            // After 0.5 s it has gone a quarter of the range, which is Lerp(red, tint, 0.75).
            // After 1.5 s it stops at the target, 0.5.
            Host.Frames(0.5f);
            Color red = new Color(1f, 0.15f, 0.1f);
            Assert.Equal(Color.Lerp(red, Tint, 0.75f).ToString(), material.GetColor("_Color").ToString());
            Host.Frames(1f);
            Assert.Equal(Color.Lerp(red, Tint, 0.5f).ToString(), material.GetColor("_Color").ToString());
            // At half fuel the refraction and the shell's alpha are both expected at 0.625 of
            // their full values.
            Assert.Equal(0.08f * 0.625f, material.GetFloat("_RefractionIntensity"), 5);
            Assert.Equal(0.06f * 0.625f, shell.color.a, 5);

            // A plain shield generator still reaches the dome effect; the bubble never does.
            ShieldGenerator plain = Host.Build("piece_shieldgenerator", new Vector3(80f, 0f, 0f)).GetComponent<ShieldGenerator>();
            Host.Frames(0.1f);
            // The vanilla piece registers with the dome image effect, while the bubble's generator
            // is kept out of it.
            Assert.Contains(plain, ShieldDomeImageEffect.s_shields.Keys);
            Assert.DoesNotContain(shield, ShieldDomeImageEffect.s_shields.Keys);
        }

        [Fact]
        public void TheFieldHidesWhileOffEmptyOrCollapsed()
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            GameObject field = Field(zone).gameObject;
            Switch fuel = Host.Generator(zone).m_addFuelSwitch;
            // A held interaction on the fuel switch turns the bubble off, and a second one turns
            // it back on.
            fuel.Interact(host.Player, false, true);
            Host.Frames(0.1f);
            Assert.False(field.activeSelf);
            fuel.Interact(host.Player, false, true);
            Host.Frames(0.1f);
            Assert.True(field.activeSelf);

            // Empty fuel hides the field; a single non-held interaction adds fuel and shows it
            // again.
            Host.Generator(zone).SetFuel(0f);
            Host.Frames(0.1f);
            Assert.False(field.activeSelf);
            fuel.Interact(host.Player, false, false);
            Host.Frames(0.1f);
            Assert.True(field.activeSelf);

            // The forge goes and no other is in reach.
            CraftingStation.m_allStations.First(s => s.m_name == "$piece_forge").GetComponent<WearNTear>().Remove();
            // Six seconds of frames give the bubble time to notice that the missing forge is a
            // missing station and collapse.
            Host.Frames(6f);
            Assert.False(field.activeSelf);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OverlappingDomesAreClippedWhereTheyMeet(bool readable)
        {
            int before = ManualLogSource.Lines.Count;
            // With readable false, UploadMeshData(true) frees the trader mesh's CPU copy. The
            // plug-in then cannot read it, logs "is not readable" and builds its own sphere.
            using var host = new Host(beforeEvents: _ =>
            {
                if (!readable)
                {
                    ZNetScene.instance.GetPrefab("Vendor_BlackForest").transform.Find("ForceField")
                        .GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
                }
            });
            HomeBubbleZone a = host.Bubble(Vector3.zero);
            HomeBubbleZone b = host.Bubble(new Vector3(30f, 0f, 0f));
            Host.Frames(0.1f);

            // Equal domes 30 m apart meet in the plane x = 15: each keeps only its own side, up to the plane.
            foreach ((HomeBubbleZone zone, float side) in new[] { (a, 1f), (b, -1f) })
            {
                Transform field = Field(zone);
                Mesh mesh = FieldMesh(zone);
                // What is drawn: the vertices the triangles use.
                Vector3[] vertices = mesh.vertices;
                // Only vertices the triangles index are drawn, so unused ones left in the buffer
                // are not tested.
                Vector3[] points = mesh.triangles.Select(i => field.TransformPoint(vertices[i])).ToArray();
                // side is +1 for a, which keeps x ≤ 15, and -1 for b, which keeps x ≥ 15, within
                // 1e-3.
                Assert.All(points, p => Assert.True((p.x - 15f) * side < 1e-3f, p.ToString()));
                // At least one drawn point lies on the plane, so the cut reaches x = 15.
                Assert.Contains(points, p => Mathf.Abs(p.x - 15f) < 1e-3f);
                Assert.Same(mesh, field.Find("HB_Shell").GetComponent<MeshFilter>().sharedMesh);
                // The generated sphere has far more vertices than the trader's.
                Assert.Equal(!readable, mesh.vertexCount > 1000);
            }

            Assert.Equal(!readable, ManualLogSource.Lines.Skip(before).Any(line => line.Text.Contains("is not readable")));
        }

        [Fact]
        public void ADomeWhollyInsideAnotherIsEmptied()
        {
            using var host = new Host();
            // An upgrade in reach of the first bubble's workbench only makes its dome the larger.
            Host.Build("piece_workbench_ext1", new Vector3(-1f, 0f, 0f));
            HomeBubbleZone big = host.Bubble(Vector3.zero);
            HomeBubbleZone small = host.Bubble(new Vector3(2f, 0f, 0f));
            Host.Frames(0.1f);
            // The radius gap exceeds the 2 m between centres, so distance plus the small radius is
            // below the big radius and the small dome lies wholly inside.
            Assert.True(big.Radius > small.Radius + 2f);
            Assert.Equal(0, FieldMesh(small).vertexCount);
            // Nothing clips the big dome, so it keeps the prefab's mesh itself.
            Assert.Same(FieldMesh(ZNetScene.instance.GetPrefab("HB_HomeBubble").transform), FieldMesh(big));
        }

        [Fact]
        public void TheHighlightSkipsTheDomesAndOutlastsTheGlowAndSoundsPlayAtTheVolume()
        {
            // The Sound section's Volume must reach every ZSFX under the bubble.
            using var host = new Host("[Sound]\nVolume = 0.7\n");
            // 10 bones of 100: the low-fuel loop plays under the bubble.
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            ShieldGenerator shield = Host.Generator(zone);
            zone.GetComponent<WearNTear>().Highlight();
            Host.Frames(0.1f);
            // The highlight colour lands on the generator's glowing object but on none of the
            // three dome renderers.
            Assert.True(shield.m_enabledObject.GetComponent<Renderer>().PropertyBlock.Colors.ContainsKey(ShaderProps._Color));
            Assert.All(new[] { Field(zone), Field(zone).Find("HB_Shell"), shield.m_shieldDome.transform },
                dome => Assert.Null(dome.GetComponent<Renderer>().PropertyBlock));

            ZSFX[] sounds = zone.GetComponentsInChildren<ZSFX>();
            Assert.NotEmpty(sounds);
            Assert.All(sounds, sound => Assert.Equal(0.7f, sound.GetComponent<AudioSource>().volume, 5));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AfterTheHighlightTheGlowComesBackUnlessOff(bool off)
        {
            using var host = new Host();
            HomeBubbleZone zone = host.Bubble(Vector3.zero);
            ShieldGenerator shield = Host.Generator(zone);
            if (off)
            {
                shield.m_addFuelSwitch.Interact(host.Player, false, true);
            }

            // The generator's own update is paused, so only the bubble's call brings the glow back.
            Host.Frames(0.1f);
            // With the generator disabled, its Update no longer restores the emission after
            // ResetHighlight.
            shield.enabled = false;
            zone.GetComponent<WearNTear>().Highlight();
            zone.GetComponent<WearNTear>().ResetHighlight();
            Host.Frames(0.1f);
            MaterialPropertyBlock glow = shield.m_enabledObject.GetComponent<Renderer>().PropertyBlock;
            // The emission colour is back only when the bubble is on.
            Assert.Equal(!off, glow != null && glow.Colors.ContainsKey(ShaderProps._EmissionColor));
        }
    }
}
