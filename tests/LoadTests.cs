/*
 * Checks what starting the plug-in in a test host leaves behind, and what it skips when vanilla
 * prefabs are missing. The first test reads back the config file, the translations, the console
 * command, the Harmony patches, the bubble prefab's parts, its recipe and its force field. It then
 * destroys the plug-in and checks that the map overlay and all patches go. The other tests count
 * log lines from a baseline taken before the host starts, then look for the expected error or
 * warning among those lines only.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using HomeBubble.Bubble;
using UnityEngine;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J1: the plug-in loads, binds its config, loads its translations, patches, and registers the bubble.</summary>
    public class LoadTests
    {
        /// <summary>
        /// Returns null when the plug-in registered no bubble, which the missing-generator test
        /// relies on.
        /// </summary>
        private static GameObject Prefab() => ZNetScene.instance.GetPrefab("HB_HomeBubble");

        [Fact]
        public void LoadsAndRegistersTheBubble()
        {
            // The written lines set BaseRadius and MaxFuel before the plug-in binds them, so the
            // read-back values show how those settings are taken.
            using (var host = new Host("[Bubble]\nBaseRadius = 30\nMaxFuel = 5000\n"))
            {
                string config = File.ReadAllText(Host.ConfigPath);
                // After binding, the file holds 19 "key = value" entries, counted by the " = "
                // each entry line contains.
                Assert.Equal(19, config.Split('\n').Count(line => line.Contains(" = ")));
                Assert.Equal(30f, BubbleConfig.BaseRadius.Value);
                // MaxFuel was written as 5000, but the test expects 1000, the same figure the
                // generator's m_maxFuel shows below.
                Assert.Equal(1000, BubbleConfig.MaxFuel.Value);
                Assert.Equal("Home Bubble", Localization.instance.Localize("$piece_homebubble"));
                Assert.True(Terminal.commands.ContainsKey("startsiege"));

                // Every class under Patches is applied, and no patch twice.
                var patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                    .SelectMany(info => info.Prefixes.Concat(info.Postfixes)).ToList();
                // Equal counts of patches and of distinct patch methods mean no method was applied
                // twice, as a prefix or a postfix.
                Assert.Equal(patches.Count, patches.Select(patch => patch.PatchMethod).Distinct().Count());
                var classes = typeof(HomeBubblePlugin).Assembly.GetTypes()
                    .Where(type => type.Namespace == "HomeBubble.Patches" && type.IsDefined(typeof(HarmonyPatch), false));
                // Both lists are sorted by name so the comparison ignores the order in which types
                // were found or patched.
                Assert.Equal(classes.OrderBy(type => type.Name), patches.Select(patch => patch.PatchMethod.DeclaringType).Distinct().OrderBy(type => type.Name));

                GameObject prefab = Prefab();
                ShieldGenerator generator = prefab.GetComponentInChildren<ShieldGenerator>(true);
                // The bubble's generator is cloned from the vanilla shield generator with its
                // attack turned off.
                Assert.False(generator.m_enableAttack);
                Assert.Equal(1000f, generator.m_maxFuel);
                // 1/200 fuel per point of damage, so 200 damage burns one unit; compared to 6
                // decimal places.
                Assert.Equal(1f / 200f, generator.m_fuelPerDamage, 6);
                Assert.Equal("$piece_homebubble", generator.m_name);
                // The cloned generator's powered loop sound is expected to be removed from the
                // prefab.
                Assert.Null(prefab.transform.Find("sfx_shieldgenerator_powered_loop"));
                Transform area = prefab.transform.Find("HB_Area");
                Assert.True(area.GetComponent<SphereCollider>().isTrigger);
                // A trigger with a 0.1 radius and EffectArea type None.
                Assert.Equal(0.1f, area.GetComponent<SphereCollider>().radius);
                Assert.Equal(EffectArea.Type.None, area.GetComponent<EffectArea>().m_type);
                Assert.NotNull(prefab.GetComponent<HomeBubbleZone>());

                Piece piece = prefab.GetComponent<Piece>();
                // The bubble must appear in the Hammer's build list for PlaceBubble to find it.
                Assert.Contains(prefab, ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
                Assert.Equal(ZNetScene.instance.GetPrefab("piece_shieldgenerator").GetComponent<Piece>().m_category, piece.m_category);
                // Recipe order matters: iron, copper, then dragon tears.
                Assert.Equal(new[] { "Iron:5", "Copper:5", "DragonTear:2" },
                    piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                Assert.All(piece.m_resources, r => Assert.True(r.m_recover));

                // The trader's force field, tinted, with its refraction times Distortion and a shell.
                Transform field = prefab.transform.Find("HB_ForceField");
                Material material = field.GetComponent<MeshRenderer>().sharedMaterial;
                // Colors are compared as strings because the Color32 to Color conversion leaves
                // float rounding that exact equality would trip on.
                Assert.Equal(((Color)new Color32(0x4D, 0xB8, 0xFF, 0xFF)).ToString(), material.GetColor("_Color").ToString());
                Assert.Equal(0.08f, material.GetFloat("_RefractionIntensity"), 5);
                Assert.Empty(field.GetComponentsInChildren<EffectArea>(true));
                MeshRenderer shell = field.Find("HB_Shell").GetComponent<MeshRenderer>();
                Assert.Equal("Sprites/Default", shell.sharedMaterial.shader.name);
                Assert.Equal(0.06f, shell.sharedMaterial.color.a, 5);
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, shell.shadowCastingMode);
                Assert.Same(field.GetComponent<MeshFilter>().sharedMesh, shell.GetComponent<MeshFilter>().sharedMesh);
                // The vanilla trader's material is left as it was.
                Assert.Equal(0.02f, ZNetScene.instance.GetPrefab("Vendor_BlackForest").transform.Find("ForceField")
                    .GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_RefractionIntensity"), 5);

                // Destroying the plug-in frees its map overlays.
                Host.Frames(0.1f);
                Transform smallMap = Minimap.instance.m_mapImageSmall.transform;
                Assert.NotNull(smallMap.Find("HomeBubbleCoverage"));
                // Destroying the plug-in mid-run has to take the coverage object off the minimap
                // on the next frames.
                Object.DestroyImmediate(host.Plugin.gameObject);
                Host.Frames(0.1f);
                Assert.Null(smallMap.Find("HomeBubbleCoverage"));
            }

            // OnDestroy removes the patches.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Count > 0);
        }

        [Fact]
        public void NoShieldGeneratorLogsAnErrorAndRegistersNothing()
        {
            // Baseline so only lines logged by this host are searched.
            int before = ManualLogSource.Lines.Count;
            using (new Host(leaveOut: new[] { "piece_shieldgenerator" }))
            {
                Assert.Null(Prefab());
                Assert.Contains(ManualLogSource.Lines.Skip(before),
                    line => line.Level == LogLevel.Error && line.Text.Contains("piece_shieldgenerator"));
                // A missing generator is reported as an error only, with no warnings on top.
                Assert.DoesNotContain(ManualLogSource.Lines.Skip(before), line => line.Level == LogLevel.Warning);
            }
        }

        [Theory]
        [InlineData(true, "prefab was not found")]
        [InlineData(false, "has no ForceField object")]
        public void WithoutTheTradersFieldTheBubbleKeepsTheDome(bool noCamp, string warning)
        {
            int before = ManualLogSource.Lines.Count;
            // Two ways to lose the trader's field: leave its camp prefab out of the world, or
            // delete its ForceField child in beforeEvents. That callback runs after the world
            // starts but before Jötunn raises its events.
            using (new Host(leaveOut: noCamp ? new[] { "Vendor_BlackForest" } : null, beforeEvents: _ =>
                   {
                       if (!noCamp)
                       {
                           Object.DestroyImmediate(ZNetScene.instance.GetPrefab("Vendor_BlackForest").transform.Find("ForceField").gameObject);
                       }
                   }))
            {
                // The bubble is still registered, just without its HB_ForceField child.
                Assert.NotNull(Prefab());
                Assert.Null(Prefab().transform.Find("HB_ForceField"));
                Assert.Contains(ManualLogSource.Lines.Skip(before), line => line.Level == LogLevel.Warning && line.Text.Contains(warning));
            }
        }
    }
}
