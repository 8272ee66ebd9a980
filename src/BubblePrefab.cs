/*
 * Builds the Home Bubble building piece in two stages. Register clones the shield generator, turns
 * off its attack, adds a tiny trigger area and a HomeBubbleZone, stores the clone in _prefab and
 * adds it to the Hammer. AttachForceField must come after Register, since it does nothing while
 * _prefab is null. It copies the trader camp's ForceField child onto the stored prefab, recolours
 * it through BoostVisibility and strips the copied EffectAreas.
 */
using System;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace HomeBubble
{
    internal static class BubblePrefab
    {
        public const string PrefabName = "HB_HomeBubble";

        private const string VanillaGenerator = "piece_shieldgenerator";
        private const string TraderLocation = "Vendor_BlackForest";
        public const string ForceFieldName = "HB_ForceField";

        /// <summary>
        /// Set only by Register and read by AttachForceField; stays null if the vanilla generator
        /// was missing, and then AttachForceField does nothing.
        /// </summary>
        private static GameObject _prefab;

        /// <summary>Step 1 — clones the shield generator and registers the piece.</summary>
        public static void Register()
        {
            var vanilla = PrefabManager.Instance.GetPrefab(VanillaGenerator);
            // Returning here leaves _prefab null, so no piece is registered and the later
            // force-field step is skipped.
            if (vanilla == null)
            {
                HomeBubblePlugin.Log.LogError("Vanilla prefab not found: " + VanillaGenerator);
                return;
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, vanilla);

            // Needs fuel, but never fires. AttachForceField later adds the trader's dome.
            var gen = clone.GetComponentInChildren<ShieldGenerator>(true);
            gen.m_enableAttack = false;
            // Read once at registration, so a later change to the config value does not reach the
            // already built prefab.
            gen.m_maxFuel = BubbleConfig.MaxFuel.Value;
            gen.m_name = "Home Bubble";

            // A small trigger volume with an effect area.
            var area = new GameObject("HB_Area");
            area.transform.SetParent(clone.transform, false);
            var col = area.AddComponent<SphereCollider>();
            // A trigger takes part in no physical collisions, and at this radius the volume barely
            // extends past the generator's origin.
            col.radius = 0.1f;
            col.isTrigger = true;
            area.AddComponent<EffectArea>().m_type = EffectArea.Type.None;

            clone.AddComponent<HomeBubbleZone>();
            _prefab = clone;

            var config = new PieceConfig
            {
                Name = "Home Bubble",
                Description = "A protective bubble for your base. Monsters keep out, but you can still build inside. Needs a Workbench, Forge, Stonecutter and Artisan Table nearby, and grows as they are upgraded. Fuelled by bones.",
                PieceTable = "Hammer",
                Category = "Defence",
                CraftingStation = "",
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Iron", Amount = 5, Recover = true },
                    new RequirementConfig { Item = "Copper", Amount = 5, Recover = true },
                    new RequirementConfig { Item = "DragonTear", Amount = 2, Recover = true },
                }
            };

            PieceManager.Instance.AddPiece(new CustomPiece(clone, false, config));
            HomeBubblePlugin.Log.LogInfo("Registered " + PrefabName);
        }

        /// <summary>
        /// Step 2 — copies the trader's force field onto the bubble.
        /// Runs once the vanilla locations are available.
        /// </summary>
        public static void AttachForceField()
        {
            // Unsubscribing first means a second firing of the event cannot add a second dome; if
            // the handler was never subscribed, removing it does nothing.
            ZoneManager.OnVanillaLocationsAvailable -= AttachForceField;

            if (_prefab == null) return;
            try
            {
                // The trader's camp from the location list, or from the prefab manager as a fallback.
                var loc = ZoneManager.Instance.GetZoneLocation(TraderLocation);
                // The fallback is used both when the location is missing and when its prefab asset
                // is null.
                var src = loc?.m_prefab.Asset ?? PrefabManager.Instance.GetPrefab(TraderLocation);

                // Find with a plain name searches only the direct children of the camp root.
                var field = src != null ? src.transform.Find("ForceField") : null;
                if (field == null)
                {
                    HomeBubblePlugin.Log.LogWarning(
                        src == null
                            ? "The trader's camp prefab was not found; the bubble keeps the shield generator's dome."
                            : "The trader's camp has no ForceField object; the bubble keeps the shield generator's dome.");
                    return;
                }

                var fieldCopy = UnityEngine.Object.Instantiate(field.gameObject, _prefab.transform);
                fieldCopy.name = ForceFieldName;
                // Resetting the local transform centres the dome on the generator at its own
                // scale, whatever its offset inside the camp.
                fieldCopy.transform.localPosition = Vector3.zero;
                fieldCopy.transform.localRotation = Quaternion.identity;
                fieldCopy.transform.localScale = Vector3.one;

                BoostVisibility(fieldCopy);

                // Drop the trader's own area triggers.
                foreach (var area in fieldCopy.GetComponentsInChildren<EffectArea>(true))
                    UnityEngine.Object.DestroyImmediate(area.gameObject);
            }
            catch (Exception e)
            {
                // Changes made before the exception stay on the prefab.
                HomeBubblePlugin.Log.LogError("Failed to attach the trader's force field: " + e);
            }
        }

        private static Color ParseTint()
        {
            // If the configured string does not parse, the built-in fallback colour is used.
            return ColorUtility.TryParseHtmlString(BubbleConfig.Tint.Value, out var c)
                ? c
                : new Color(0.30f, 0.72f, 1.00f);
        }

        /// <summary>
        /// Tints the dome's materials, scales their refraction, and adds a tinted shell
        /// on the dome's own mesh.
        /// </summary>
        private static void BoostVisibility(GameObject field)
        {
            var tint = ParseTint();

            // Tint the dome's materials and scale their refraction.
            var sphere = field.GetComponent<MeshRenderer>();
            if (sphere != null)
            {
                var mats = sphere.sharedMaterials;
                for (var i = 0; i < mats.Length; i++)
                {
                    // Each material is duplicated, so the trader camp's own materials keep their
                    // settings.
                    var m = new Material(mats[i]);
                    if (m.HasProperty("_Color"))
                        m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 1f));
                    if (m.HasProperty("_RefractionIntensity"))
                        m.SetFloat("_RefractionIntensity", m.GetFloat("_RefractionIntensity") * BubbleConfig.Visibility.Value);
                    mats[i] = m;
                }
                // The array from sharedMaterials is a copy, so the edited array has to be assigned
                // back.
                sphere.sharedMaterials = mats;
            }

            // Tinted shell with the Sprites/Default shader on the dome's mesh; skipped when
            // the opacity is zero.
            var unlit = Shader.Find("Sprites/Default");
            var dome = field.GetComponent<MeshFilter>();
            var opacity = BubbleConfig.TintOpacity.Value;
            // The shell is skipped when the shader is not found, the dome has no MeshFilter, or
            // the opacity is zero or less.
            if (unlit != null && dome != null && opacity > 0f)
            {
                var shell = new GameObject("HB_Shell");
                shell.transform.SetParent(field.transform, false);
                // Reusing the dome's mesh under the dome itself makes the shell line up with the
                // dome exactly.
                shell.AddComponent<MeshFilter>().sharedMesh = dome.sharedMesh;
                var r = shell.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.sharedMaterial = new Material(unlit)
                {
                    color = new Color(tint.r, tint.g, tint.b, opacity),
                };
            }
        }
    }
}
