/*
 * Builds the bubble generator piece as a clone of the vanilla shield generator, adds the bubble's
 * component and a trigger area, and registers it on the hammer. Register must run before
 * AttachForceField: it stores the clone in _prefab, and AttachForceField adds a tinted copy of the
 * trader camp's force field to it. While _prefab is null, AttachForceField does nothing. Config
 * values are read when the prefab is built. RemoveDomeRenderers serves a MaterialMan patch that
 * must leave the dome's renderers alone.
 */
using System.Collections.Generic;
using HomeBubble.Bubble;
using HomeBubble.Core;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace HomeBubble.Prefabs
{
    internal static class BubblePrefab
    {
        /// <summary>
        /// BubbleRegistry finds placed bubbles in the world's ZDOs by this name.
        /// </summary>
        public const string PrefabName = "HB_HomeBubble";

        private const string VanillaGenerator = "piece_shieldgenerator";
        private const string TraderLocation = "Vendor_BlackForest";
        /// <summary>
        /// AttachForceField uses this name to label the copied field, and RemoveDomeRenderers uses
        /// it to find the field again.
        /// </summary>
        public const string ForceFieldName = "HB_ForceField";
        private const string PoweredHumName = "sfx_shieldgenerator_powered_loop";

        private static GameObject _prefab;

        public static void Register()
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab(VanillaGenerator);
            if (vanilla == null)
            {
                HomeBubblePlugin.Log.LogError("Vanilla prefab not found: " + VanillaGenerator);
                return;
            }

            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName, vanilla);

            // ----- The generator -------------------------------------------------------------

            ShieldGenerator generator = clone.GetComponentInChildren<ShieldGenerator>(true);
            // These settings are copied into the generator only here, at registration. If the
            // clone has no ShieldGenerator this line throws, and the plugin's RegisterPrefabs logs
            // the failure.
            generator.m_enableAttack = false;
            generator.m_maxFuel = BubbleConfig.MaxFuel.Value;
            generator.m_fuelPerDamage = BubbleConfig.FuelPerDamage;
            generator.m_name = "$piece_homebubble";

            // The shield generator's powered hum goes.
            RemovePoweredHum(clone);

            // ----- The area ------------------------------------------------------------------

            var areaObject = new GameObject("HB_Area");
            // Passing false keeps the local values, so the area sits at the generator's origin.
            areaObject.transform.SetParent(clone.transform, false);
            var collider = areaObject.AddComponent<SphereCollider>();
            // The trigger has a 0.1 m radius and its EffectArea type is None, so the area applies
            // no vanilla effect of its own.
            collider.radius = 0.1f;
            collider.isTrigger = true;
            var effectArea = areaObject.AddComponent<EffectArea>();
            effectArea.m_type = EffectArea.Type.None;
            clone.AddComponent<HomeBubbleZone>();

            // Kept for AttachForceField, which adds the force field to this same object once the
            // location prefabs are available.
            _prefab = clone;

            // ----- The piece -----------------------------------------------------------------

            var pieceConfig = new PieceConfig();
            pieceConfig.Name = "$piece_homebubble";
            pieceConfig.Description = "$piece_homebubble_description";
            pieceConfig.PieceTable = "Hammer";
            pieceConfig.Category = vanilla.GetComponent<Piece>().m_category.ToString();
            // An empty station name means the piece needs no crafting station; the nearby-station
            // requirement comes from the placement-ghost patches instead.
            pieceConfig.CraftingStation = "";
            // Recover = true gives these materials back when the piece is deconstructed.
            pieceConfig.Requirements = new[]
            {
                new RequirementConfig { Item = "Iron", Amount = 5, Recover = true },
                new RequirementConfig { Item = "Copper", Amount = 5, Recover = true },
                new RequirementConfig { Item = "DragonTear", Amount = 2, Recover = true },
            };

            PieceManager.Instance.AddPiece(new CustomPiece(clone, false, pieceConfig));
            HomeBubblePlugin.Log.LogInfo("Registered " + PrefabName);
        }

        /// <summary>
        /// Copies the trader's camp force field onto the bubble. Hooked to the location prefabs
        /// being available, and unhooks itself after the first run.
        /// </summary>
        public static void AttachForceField()
        {
            // Unsubscribed first, so this runs at most once, even when it returns early or fails.
            ZoneManager.OnVanillaLocationsAvailable -= AttachForceField;

            // With no prefab yet, the bubble keeps the shield generator's dome, and since the
            // handler is already gone no later call adds the field.
            if (_prefab == null)
            {
                return;
            }

            try
            {
                // The location's own prefab is asked for first, the plain prefab by name second.
                ZoneSystem.ZoneLocation location = ZoneManager.Instance.GetZoneLocation(TraderLocation);
                // The expression gives null when the location or its asset is null, and either
                // case falls through to the lookup by name.
                GameObject traderPrefab = location?.m_prefab.Asset
                    ?? PrefabManager.Instance.GetPrefab(TraderLocation);
                Transform original = traderPrefab != null ? traderPrefab.transform.Find("ForceField") : null;
                if (original == null)
                {
                    HomeBubblePlugin.Log.LogWarning(traderPrefab == null
                        ? "The trader's camp prefab was not found; the bubble keeps the shield generator's dome."
                        : "The trader's camp has no ForceField object; the bubble keeps the shield generator's dome.");
                    return;
                }

                // The field is placed under the prefab, and its local position, rotation and scale
                // are reset so it is centred on the generator at the trader original's size.
                GameObject field = Object.Instantiate(original.gameObject, _prefab.transform);
                field.name = ForceFieldName;
                field.transform.localPosition = Vector3.zero;
                field.transform.localRotation = Quaternion.identity;
                field.transform.localScale = Vector3.one;
                BoostVisibility(field);

                // The trader's effect areas don't belong on the bubble.
                foreach (EffectArea area in field.GetComponentsInChildren<EffectArea>(true))
                {
                    // DestroyImmediate removes each EffectArea's whole game object, children
                    // included, at once, before the prefab is used.
                    Object.DestroyImmediate(area.gameObject);
                }
            }
            catch (System.Exception e)
            {
                HomeBubblePlugin.Log.LogError("Failed to attach the trader's force field: " + e);
            }
        }

        /// <summary>
        /// Searches the clone, inactive children included, and destroys the first object named
        /// after the powered hum loop. Only one match is removed, and a warning is logged when
        /// there is none.
        /// </summary>
        private static void RemovePoweredHum(GameObject clone)
        {
            var transforms = clone.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                if (transforms[i].name == PoweredHumName)
                {
                    Object.DestroyImmediate(transforms[i].gameObject);
                    return;
                }
            }

            HomeBubblePlugin.Log.LogWarning("No " + PoweredHumName + " found on the shield generator; the bubble keeps its hum.");
        }

        /// <summary>
        /// Drops the renderers under the bubble's force field and under the shield generator's
        /// dome from the given list.
        /// </summary>
        public static void RemoveDomeRenderers(Transform root, List<Renderer> renderers)
        {
            // Either root may be missing: the field when AttachForceField never added it, the dome
            // when the generator has none; the filter then checks only the other. IsChildOf is
            // also true for a transform itself, so renderers on the field or dome object are
            // dropped too. Null entries stay in the list.
            var field = root.Find(ForceFieldName);
            var generator = root.GetComponentInChildren<ShieldGenerator>(true);
            var dome = generator != null && generator.m_shieldDome != null ? generator.m_shieldDome.transform : null;

            renderers.RemoveAll(renderer => renderer != null
                && ((field != null && renderer.transform.IsChildOf(field))
                    || (dome != null && renderer.transform.IsChildOf(dome))));
        }

        /// <summary>
        /// The configured tint, or the default colour when it isn't a valid hex code.
        /// </summary>
        internal static Color ParseTint()
        {
            // Any alpha in the parsed string is replaced by BoostVisibility, which uses full alpha
            // for the field and TintOpacity for the shell.
            return ColorUtility.TryParseHtmlString(BubbleConfig.Tint.Value, out Color tint)
                ? tint
                : new Color(0.3f, 0.72f, 1f); // #4DB8FF
        }

        private static void BoostVisibility(GameObject field)
        {
            // The tint is read once and used both for the field's own materials and for the shell.
            Color tint = ParseTint();

            // Each material is copied, so the trader's own dome is left as it is.
            var renderer = field.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                // Each copy gets the tint at full alpha in _Color, and its _RefractionIntensity is
                // multiplied by Distortion; the default 4 makes the warp four times the trader's.
                // Properties a shader lacks are left untouched.
                var materials = new Material[renderer.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = new Material(renderer.sharedMaterials[i]);
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 1f));
                    }
                    if (material.HasProperty("_RefractionIntensity"))
                    {
                        material.SetFloat("_RefractionIntensity", material.GetFloat("_RefractionIntensity") * BubbleConfig.Distortion.Value);
                    }
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
            }

            // A tinted shell over the field, using the same mesh.
            Shader shader = Shader.Find("Sprites/Default");
            MeshFilter filter = field.GetComponent<MeshFilter>();
            float opacity = BubbleConfig.TintOpacity.Value;
            // The shell is skipped when Sprites/Default isn't found, the field has no MeshFilter,
            // or TintOpacity is 0. Its colour is the tint with TintOpacity as alpha, 0.06 by
            // default.
            if (shader != null && filter != null && opacity > 0f)
            {
                var shell = new GameObject("HB_Shell");
                shell.transform.SetParent(field.transform, false);
                shell.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var shellRenderer = shell.AddComponent<MeshRenderer>();
                // Shadows are off in both directions, so the shell only colours the view.
                shellRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shellRenderer.receiveShadows = false;
                shellRenderer.sharedMaterial = new Material(shader)
                {
                    color = new Color(tint.r, tint.g, tint.b, opacity)
                };
            }
        }
    }
}
