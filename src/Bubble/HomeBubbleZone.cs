using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HomeBubble.Bubble
{
    internal sealed class HomeBubbleZone : MonoBehaviour
    {
        private const string RadiusKey = "HB_radius";
        private const string UpgradesKey = "HB_upgrades";
        private const string BrokenKey = "HB_broken";

        private const int MissChecksBeforeCollapse = 5;

        private const float CollapsedRadius = 0.2f;

        private const string ToggleRpc = "HB_Toggle";
        private const string HitRpc = "HB_Hit";

        public static readonly List<HomeBubbleZone> Instances = new List<HomeBubbleZone>();

        private static readonly string[] StationKeys =
        {
            "HB_station0",
            "HB_station1",
            "HB_station2",
            "HB_station3"
        };

        private static readonly (string prefab, string name)[] RequiredStations =
        {
            ("piece_workbench", "$piece_workbench"),
            ("forge", "$piece_forge"),
            ("piece_stonecutter", "$piece_stonecutter"),
            ("piece_artisanstation", "$piece_artisanstation")
        };

        // Stations that are not claimed and whose loss keeps the bubble up.
        // They count towards the size and for nothing else.
        private static readonly string[] OptionalStationPrefabs =
        {
            "blackforge",
            "piece_magetable"
        };

        private static readonly Dictionary<string, int> MaxUpgrades = new Dictionary<string, int>();

        private const string DrainTimeKey = "HB_lastDrain";

        private const float DrainInterval = 10f;

        // A switch on the bubble: while off it stops protecting and stops drawing fuel.
        private const string OffKey = "HB_off";

        // Read back from the ZDO every second, and set at once by the owner when toggled.
        public bool IsOff { get; private set; }

        // The bubble's own dome, scaled to the generator's radius and coloured by its fuel.
        private Transform _field;

        // The generator's own low-fuel loop threshold, given back when the bubble is switched on again.
        private float _lowFuelLoopStart;

        private static readonly Color LowFuelColor = new Color(1f, 0.15f, 0.1f);
        private Color[] _fieldColors;
        private float[] _fieldRefraction;
        private Material _shellMaterial;
        private Color _shellColor;

        private ZNetView _nview;
        private ShieldGenerator _shield;
        private EffectArea _area;

        private float _timer = DrainInterval;
        private float _drainTimer;
        private readonly int[] _missChecks = new int[StationKeys.Length];
        private bool _collapsed;

        private void Start()
        {
            if (Player.IsPlacementGhost(gameObject))
            {
                enabled = false;
                return;
            }

            _nview = GetComponent<ZNetView>();
            _shield = GetComponentInChildren<ShieldGenerator>(true);
            _area = GetComponentInChildren<EffectArea>(true);
            if (_nview == null || !_nview.IsValid() || _shield == null)
            {
                enabled = false;
                return;
            }

            _field = transform.Find("HB_ForceField");
            // The mesh's own radius, so the scale on the transform can size the dome in metres.
            var sphere = _field ? _field.GetComponent<MeshFilter>() : null;
            if (sphere != null && sphere.sharedMesh != null)
            {
                _fieldUnitRadius = Mathf.Max(0.01f, sphere.sharedMesh.bounds.extents.x);
                _baseMesh = sphere.sharedMesh;

                var shell = _field.Find("HB_Shell");
                var shellFilter = shell ? shell.GetComponent<MeshFilter>() : null;
                _fieldFilters = shellFilter != null ? new[] { sphere, shellFilter } : new[] { sphere };
            }

            _lowFuelLoopStart = _shield.m_shieldLowLoopFuelStart;
            SetUpFieldLook();

            _nview.Register(ToggleRpc, RPC_Toggle);
            _nview.Register<Vector3, float>(HitRpc, RPC_Hit);
            Instances.Add(this);

            if (_nview.IsOwner() && _nview.GetZDO().GetZDOID(StationKeys[0]) == ZDOID.None)
            {
                ClaimStations();
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            foreach (var material in _fieldMaterials)
            {
                Destroy(material);
            }

            if (_shellMaterial != null)
            {
                Destroy(_shellMaterial);
            }

            if (_mergedMesh != null)
            {
                Destroy(_mergedMesh);
            }
        }

        private void SetUpFieldLook()
        {
            if (_field == null)
            {
                return;
            }

            var renderer = _field.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                _fieldMaterials = renderer.materials;
                _fieldColors = new Color[_fieldMaterials.Length];
                _fieldRefraction = new float[_fieldMaterials.Length];

                for (var i = 0; i < _fieldMaterials.Length; i++)
                {
                    var material = _fieldMaterials[i];
                    _fieldColors[i] = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
                    _fieldRefraction[i] = material.HasProperty("_RefractionIntensity")
                        ? material.GetFloat("_RefractionIntensity")
                        : 0f;
                }
            }

            var shell = _field.Find("HB_Shell");
            var shellRenderer = shell ? shell.GetComponent<MeshRenderer>() : null;
            if (shellRenderer != null)
            {
                _shellMaterial = shellRenderer.material;
                _shellColor = _shellMaterial.color;
            }
        }

        private float _fieldUnitRadius = 0.5f;

        // The fuel the look shows eases towards the real fuel rather than snapping to it.
        private Material[] _fieldMaterials = Array.Empty<Material>();
        private float _shownFuel = -1f;
        private float _appliedFuel = -1f;
        private MeshFilter[] _fieldFilters = Array.Empty<MeshFilter>();

        // How fast the bubble fades to red: about two seconds from full to empty.
        private const float FadeSpeed = 0.5f;

        // At empty the refraction and the shell's opacity drop to a quarter.
        private const float LowFuelOpacity = 0.25f;

        // Drags the field's colours towards red and dims it as the fuel runs out.
        private void ApplyFuelLook(float fuel)
        {
            var opacity = Mathf.Lerp(LowFuelOpacity, 1f, fuel);

            for (var i = 0; i < _fieldMaterials.Length; i++)
            {
                var material = _fieldMaterials[i];

                if (material.HasProperty("_Color"))
                {
                    var target = Color.Lerp(LowFuelColor, _fieldColors[i], fuel);
                    target.a = _fieldColors[i].a;
                    material.SetColor("_Color", target);
                }

                if (material.HasProperty("_RefractionIntensity"))
                {
                    material.SetFloat("_RefractionIntensity", _fieldRefraction[i] * opacity);
                }
            }

            if (_shellMaterial != null)
            {
                var target = Color.Lerp(LowFuelColor, _shellColor, fuel);
                target.a = _shellColor.a * opacity;
                _shellMaterial.color = target;
            }
        }

        // Whether the shield belongs to a bubble that draws its own field.
        public static bool UsesForceField(ShieldGenerator shield)
        {
            var zone = shield.GetComponentInParent<HomeBubbleZone>();
            return zone != null && zone._field != null;
        }

        // Applied right away from the toggle, not only from Update's once-a-second sync.
        public void ApplyGeneratorState()
        {
            if (_shield == null)
            {
                return;
            }

            _shield.m_shieldLowLoopFuelStart = IsOff ? 0f : _lowFuelLoopStart;

            if (IsOff)
            {
                Character.SetupContinuousEffect(_shield.transform, _shield.transform.position, false,
                    _shield.m_shieldLowLoop, ref _shield.m_lowLoopInstances);

                _shield.m_enabledObject?.SetActive(false);
                _shield.m_disabledObject?.SetActive(true);

                // Lights, sounds and particles are taken off and remembered, to be restarted
                // when the bubble is switched on again.
                foreach (var behaviour in GetComponentsInChildren<Behaviour>(true))
                {
                    if (behaviour is Light || behaviour is AudioSource)
                    {
                        if (behaviour.enabled)
                        {
                            behaviour.enabled = false;
                            _silenced.Add(behaviour);
                        }
                    }
                }

                foreach (var particles in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particles.isPlaying)
                    {
                        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        _stopped.Add(particles);
                    }
                }

                return;
            }

            if (_silenced.Count > 0 || _stopped.Count > 0)
            {
                foreach (var behaviour in _silenced)
                {
                    if (behaviour != null)
                    {
                        behaviour.enabled = true;
                    }
                }

                foreach (var particles in _stopped)
                {
                    if (particles != null)
                    {
                        particles.Play(true);
                    }
                }

                _silenced.Clear();
                _stopped.Clear();
                _shield.Invoke("UpdateShield", 0f);
            }
        }

        public bool IsCollapsed(out string stationLabels)
        {
            var broken = _nview != null && _nview.IsValid()
                ? _nview.GetZDO().GetInt(BrokenKey, 0)
                : 0;
            var missing = new List<string>();
            for (var i = 0; i < RequiredStations.Length; i++)
            {
                if ((broken & (1 << i)) != 0)
                {
                    missing.Add(RequiredStations[i].name);
                }
            }

            stationLabels = string.Join(", ", missing);
            return broken != 0;
        }

        // What buttons go to. Every click arrives as an RPC, and only the owner writes,
        // so the state always comes from one place.
        public void Toggle()
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(ToggleRpc);
            }
        }

        private void RPC_Toggle(long sender)
        {
            if (!_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }

            var zdo = _nview.GetZDO();
            var off = !zdo.GetBool(OffKey, false);
            zdo.Set(OffKey, off);
            IsOff = off;

            // So the next Update syncs at once.
            _timer = DrainInterval;

            ApplyGeneratorState();
        }

        // A lost station is replaced by the best free one in reach; when none is left,
        // the bubble is marked broken for that station.
        private void CheckStationsStillStand(ZDO zdo)
        {
            var original = zdo.GetInt(BrokenKey, 0);
            var broken = original;
            var claimed = ClaimedStations(this);

            for (var i = 0; i < StationKeys.Length; i++)
            {
                var uid = zdo.GetZDOID(StationKeys[i]);
                var found = uid != ZDOID.None &&
                            ZNetScene.instance.FindInstance(uid) != null;
                var unreachable = uid == ZDOID.None || (!found && ZDOMan.instance.GetZDO(uid) == null);
                _missChecks[i] = unreachable ? _missChecks[i] + 1 : 0;

                if (!found && _missChecks[i] < MissChecksBeforeCollapse)
                {
                    continue;
                }

                var station = FindBestStation(i, transform.position, claimed, uid);
                if (station == null)
                {
                    if (unreachable && (original & (1 << i)) == 0)
                    {
                        broken |= 1 << i;
                        HomeBubblePlugin.Log.LogInfo(
                            $"Home Bubble lost its {RequiredStations[i].prefab} and none is left in range: the bubble is down until one is built");
                    }

                    continue;
                }

                var replacement = station.GetComponent<ZNetView>().GetZDO().m_uid;
                if (replacement != uid)
                {
                    zdo.Set(StationKeys[i], replacement);
                    _missChecks[i] = 0;
                    HomeBubblePlugin.Log.LogInfo(
                        $"Home Bubble now uses the {RequiredStations[i].prefab} with {CountUpgrades(station)} upgrade(s)" +
                        (unreachable ? ", replacing one that was destroyed" : ""));
                }

                broken &= ~(1 << i);
            }

            if (broken != original)
            {
                zdo.Set(BrokenKey, broken);
            }
        }

        // Among the free stations of this kind in reach: the most upgrades first, then the
        // longest range, then the one already in use, then the nearest.
        private static CraftingStation FindBestStation(int index, Vector3 point,
            HashSet<ZDOID> claimedByOthers, ZDOID current)
        {
            var within = new List<CraftingStation>();
            string name = null;
            foreach (var station in CraftingStation.m_allStations)
            {
                if (station == null || Utils.GetPrefabName(station.gameObject) != RequiredStations[index].prefab)
                {
                    continue;
                }

                name = station.m_name;
                var horizontal = point;
                horizontal.y = station.transform.position.y;
                if (Vector3.Distance(station.transform.position, horizontal) < station.GetStationBuildRange())
                {
                    within.Add(station);
                }
            }

            var built = name != null ? CraftingStation.HaveBuildStationInRange(name, point) : null;
            if (built != null && !within.Contains(built))
            {
                within.Add(built);
            }

            CraftingStation best = null;
            var bestScore = default((int upgrades, float range, bool keepsCurrent, float nearness));
            foreach (var station in within)
            {
                var znet = station.GetComponent<ZNetView>();
                if (znet == null || !znet.IsValid() || claimedByOthers.Contains(znet.GetZDO().m_uid))
                {
                    continue;
                }

                // The tie-break on nearness keeps two equal stations from being swapped
                // whenever one has to be re-read.
                var score = (CountUpgrades(station), station.GetStationBuildRange(),
                    znet.GetZDO().m_uid == current, -Utils.DistanceXZ(station.transform.position, point));
                if (best == null || score.CompareTo(bestScore) > 0)
                {
                    best = station;
                    bestScore = score;
                }
            }

            return best;
        }

        // Burns fuel for the time passed since the last drain, by the configured minutes per bone.
        private void DrainFuel(ZDO zdo)
        {
            var minutesPerBone = BubbleConfig.MinutesPerBone.Value;
            var now = ZNet.instance.GetTime().Ticks;
            var last = zdo.GetLong(DrainTimeKey, 0L);
            zdo.Set(DrainTimeKey, now);

            if (last <= 0 || minutesPerBone <= 0f)
            {
                return;
            }

            var fuel = _shield.GetFuel();
            if (fuel <= 0f)
            {
                return;
            }

            var elapsed = new TimeSpan(now - last).TotalMinutes;
            _shield.SetFuel(Mathf.Max(0f, fuel - (float)(elapsed / minutesPerBone)));
        }

        // Asked once, when the bubble starts to work: the Workbench, the Forge, the
        // Stonecutter and the Artisan Table it was built next to.
        private void ClaimStations()
        {
            if (!TryFindStations(transform.position, out var stations, out _))
            {
                return;
            }

            var zdo = _nview.GetZDO();
            for (var i = 0; i < stations.Length; i++)
            {
                zdo.Set(StationKeys[i], stations[i].GetComponent<ZNetView>().GetZDO().m_uid);
            }

            HomeBubblePlugin.Log.LogInfo("Home Bubble claimed its Workbench, Forge, Stonecutter and Artisan Table");
        }

        // Whether the point lies within the dome, widened by the margin.
        private bool Protects(Vector3 point, float margin)
        {
            return IsUp && Vector3.Distance(_shield.m_shieldDome.transform.position, point) < Radius + margin;
        }

        // Switched on, not collapsed, and with a dome of any size.
        public bool IsUp => !_collapsed && !IsOff && _shield != null && _shield.m_shieldDome != null &&
                            Radius > 0.1f;

        public int Upgrades => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetInt(UpgradesKey, 0) : 0;

        public float Radius => _shield != null ? _shield.m_radius : 0f;

        // A hit on the dome burns this bubble's fuel on every client.
        public void TakeHit(Vector3 point, float damage)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC(ZNetView.Everybody, HitRpc, point, damage);
            }
        }

        private void RPC_Hit(long sender, Vector3 point, float damage)
        {
            if (_shield == null || !_nview.IsValid())
            {
                return;
            }

            _shield.m_lastHitTime = Time.time;
            _shield.m_shieldHitEffects.Create(point, Quaternion.LookRotation(_shield.transform.position.DirTo(point)));

            var zdo = _nview.GetZDO();
            var fuel = Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f) - _shield.m_fuelPerDamage * damage);
            if (_nview.IsOwner())
            {
                zdo.Set(ZDOVars.s_fuel, fuel);
            }

            WarnUnderAttack(fuel);
        }

        // Tells a player in or near the dome that it is being hit, with the fuel left.
        private float _lastAttackWarning = float.NegativeInfinity;

        private const float AttackWarningRepeat = 5f;

        private void WarnUnderAttack(float fuel)
        {
            var player = Player.m_localPlayer;
            if (player == null || fuel <= 0f || Time.time - _lastAttackWarning < AttackWarningRepeat ||
                Utils.DistanceXZ(player.transform.position, Centre) > Radius + NoMonsterCloseMargin)
            {
                return;
            }

            _lastAttackWarning = Time.time;
            player.Message(MessageHud.MessageType.TopLeft,
                Localization.instance.Localize("$homebubble_under_attack",
                    Mathf.CeilToInt(fuel).ToString(CultureInfo.InvariantCulture)));
        }

        // The effect area of the first working bubble whose dome holds the point.
        public static EffectArea FindInside(Vector3 point)
        {
            return Find(point, 0f);
        }

        // As FindInside, but up to a margin past the dome as well.
        public static EffectArea FindClose(Vector3 point)
        {
            return Find(point, NoMonsterCloseMargin);
        }

        // The first working bubble whose dome holds the point.
        public static HomeBubbleZone FindBubbleInside(Vector3 point)
        {
            foreach (var zone in Instances)
            {
                if (zone != null && zone.Protects(point, 0f))
                {
                    return zone;
                }
            }

            return null;
        }

        public Vector3 Centre => _shield.m_shieldDome.transform.position;

        // Where to put someone who stepped out of this dome: straight out past the nearest
        // edge, at the height they came from.
        public Vector3 ExitPoint(Vector3 from)
        {
            var centre = Centre;
            var outward = from - centre;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = transform.forward;
            }

            var point = centre + outward.normalized * (_shield.m_radius + ExitClearance);
            point.y = from.y;
            return point;
        }

        private static EffectArea Find(Vector3 point, float margin)
        {
            foreach (var zone in Instances)
            {
                if (zone != null && zone.Protects(point, margin))
                {
                    return zone._area;
                }
            }

            return null;
        }

        private static HashSet<ZDOID> ClaimedStations(HomeBubbleZone except = null)
        {
            var claimed = new HashSet<ZDOID>();
            foreach (var zone in Instances)
            {
                if (zone == null || zone == except || !zone._nview.IsValid())
                {
                    continue;
                }

                foreach (var key in StationKeys)
                {
                    claimed.Add(zone._nview.GetZDO().GetZDOID(key));
                }
            }

            return claimed;
        }

        // How far past the dome still counts as close enough to be warned.
        private const float NoMonsterCloseMargin = 15f;

        // The nearest one in reach not claimed already.
        private static CraftingStation FindUnclaimedStation(int index, Vector3 point, HashSet<ZDOID> claimed)
        {
            return FindUnclaimedStation(index, point, claimed, out _);
        }

        // anyInRange tells a station that is built here but taken from one that is missing.
        private static CraftingStation FindUnclaimedStation(int index, Vector3 point,
            HashSet<ZDOID> claimed, out bool anyInRange)
        {
            anyInRange = false;
            CraftingStation best = null;
            var bestDistance = float.MaxValue;
            string name = null;

            foreach (var station in CraftingStation.m_allStations)
            {
                if (station == null || Utils.GetPrefabName(station.gameObject) != RequiredStations[index].prefab)
                {
                    continue;
                }

                name = station.m_name;
                var horizontal = point;
                horizontal.y = station.transform.position.y;
                var distance = Vector3.Distance(station.transform.position, horizontal);
                if (distance >= station.GetStationBuildRange())
                {
                    continue;
                }

                anyInRange = true;
                if (IsFree(station, claimed) && distance < bestDistance)
                {
                    bestDistance = distance;
                    best = station;
                }
            }

            if (best != null || name == null)
            {
                return best;
            }

            // Nothing in the scanned list: the game's own range check may still see one.
            var built = CraftingStation.HaveBuildStationInRange(name, point);
            if (built == null)
            {
                return null;
            }

            anyInRange = true;
            return IsFree(built, claimed) ? built : null;
        }

        private static bool IsFree(CraftingStation station, HashSet<ZDOID> claimed)
        {
            var znet = station.GetComponent<ZNetView>();
            return znet != null && znet.IsValid() && !claimed.Contains(znet.GetZDO().m_uid);
        }

        // One free station of each of the four kinds, or a message naming what's missing or taken.
        public static bool TryFindStations(Vector3 point, out CraftingStation[] found, out string problem)
        {
            var claimed = ClaimedStations();
            found = new CraftingStation[RequiredStations.Length];

            var missing = new List<string>();
            var taken = new List<string>();
            for (var i = 0; i < RequiredStations.Length; i++)
            {
                found[i] = FindUnclaimedStation(i, point, claimed, out var anyInRange);
                if (found[i] == null)
                {
                    (anyInRange ? taken : missing).Add(RequiredStations[i].name);
                }
            }

            if (missing.Count == 0 && taken.Count == 0)
            {
                problem = null;
                return true;
            }

            problem = missing.Count > 0
                ? Localization.instance.Localize("$homebubble_needs_stations",
                    Localization.instance.Localize(string.Join(", ", missing)))
                : Localization.instance.Localize("$homebubble_stations_claimed",
                    Localization.instance.Localize(string.Join(", ", taken)));

            return false;
        }

        private void Update()
        {
            _drainTimer += Time.deltaTime;

            _timer += Time.deltaTime;
            if (_timer < 1f || !_nview.IsValid())
            {
                return;
            }

            _timer = 0f;

            // Done every second so the setting is followed while the game runs.
            _shield.m_maxFuel = BubbleConfig.MaxFuel.Value;

            var zdo = _nview.GetZDO();
            _shield.m_fuelPerDamage = BubbleConfig.FuelPerDamage *
                                      (1f - BubbleConfig.Resistance(zdo.GetInt(UpgradesKey, 0)));

            if (_nview.IsOwner())
            {
                CheckStationsStillStand(zdo);
            }

            IsOff = zdo.GetBool(OffKey, false);
            _collapsed = IsCollapsed(out _);
            WarnIfLowOnFuel(zdo);

            if (_collapsed || IsOff)
            {
                // A collapsed or switched-off bubble shrinks the generator's dome to almost nothing.
                _shield.m_minShieldRadius = CollapsedRadius;
                _shield.m_maxShieldRadius = CollapsedRadius;
                if (_nview.IsOwner())
                {
                    // Time spent down burns nothing: the time worked since the last drain is burnt as
                    // it goes down, and the first drain once it is up again only starts the count, at once.
                    if (zdo.GetLong(DrainTimeKey, 0L) > 0L)
                    {
                        DrainFuel(zdo);
                        zdo.Set(DrainTimeKey, 0L);
                    }

                    _drainTimer = DrainInterval;
                }

                return;
            }

            // Only the owner works out the radius and writes it.
            if (_nview.IsOwner())
            {
                var computed = ComputeRadius(zdo, transform.position);
                if (computed != null)
                {
                    zdo.Set(RadiusKey, computed.Value.radius);
                    zdo.Set(UpgradesKey, computed.Value.upgrades);
                }

                if (_drainTimer >= DrainInterval)
                {
                    _drainTimer = 0f;
                    DrainFuel(zdo);
                }
            }

            var radius = zdo.GetFloat(RadiusKey, BubbleConfig.BaseRadius.Value);
            _shield.m_minShieldRadius = radius;
            _shield.m_maxShieldRadius = radius;
        }

        // The bubble's own low-fuel message.
        private float _lastFuelWarning = float.NegativeInfinity;

        private void WarnIfLowOnFuel(ZDO zdo)
        {
            var threshold = BubbleConfig.LowFuelWarning.Value;
            var player = Player.m_localPlayer;
            if (threshold <= 0 || player == null || _collapsed || IsOff)
            {
                return;
            }

            var fuel = _shield.GetFuel();
            if (fuel >= threshold)
            {
                _lastFuelWarning = float.NegativeInfinity;
                return;
            }

            // Only for a player in or near the dome, and not more often than the repeat allows.
            if (Utils.DistanceXZ(player.transform.position, transform.position) >
                zdo.GetFloat(RadiusKey, BubbleConfig.BaseRadius.Value) + NoMonsterCloseMargin ||
                Time.time - _lastFuelWarning < FuelWarningRepeat)
            {
                return;
            }

            _lastFuelWarning = Time.time;
            var remaining = Mathf.CeilToInt(fuel);
            var text = remaining <= 0
                ? Localization.instance.Localize("$homebubble_out_of_fuel")
                : Localization.instance.Localize("$homebubble_low_fuel",
                    remaining.ToString(CultureInfo.InvariantCulture));
            player.Message(MessageHud.MessageType.TopLeft, text);
        }

        private readonly List<ZSFX> _sounds = new List<ZSFX>();

        // Re-applies this piece's material block when it carries a colour.
        public void KeepHighlight()
        {
            if (MaterialMan.instance != null &&
                MaterialMan.instance.m_blocks.TryGetValue(gameObject.GetInstanceID(), out var block) &&
                block.m_shaderProperties.ContainsKey(ShaderProps._Color))
            {
                block.UpdateBlock();
            }
        }

        // Back to what the generator itself shows, unless the bubble is switched off.
        public void RestoreGlow()
        {
            if (_shield != null && !IsOff)
            {
                _shield.Invoke("UpdateShield", 0f);
            }
        }

        // How far the point lies outside a working bubble's radius, or null when it protects nothing.
        public static float? DistanceBeyondEdge(ZDO zdo, Vector3 point)
        {
            if (zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f || zdo.GetBool(OffKey, false) ||
                zdo.GetInt(BrokenKey, 0) != 0)
            {
                return null;
            }

            return Utils.DistanceXZ(zdo.GetPosition(), point) - zdo.GetFloat(RadiusKey, BubbleConfig.BaseRadius.Value);
        }

        public void ApplyVolume()
        {
            var volume = BubbleConfig.Volume.Value;
            GetComponentsInChildren(true, _sounds);
            foreach (var sound in _sounds)
            {
                if (!Mathf.Approximately(sound.GetVolumeModifier(), volume))
                {
                    sound.SetVolumeModifier(volume);
                }
            }

            _sounds.Clear();
        }

        // The dome's radius from how many of the possible upgrades the stations have, and
        // the upgrade count. Null when any of the four claimed stations isn't loaded.
        private static (float radius, int upgrades)? ComputeRadius(ZDO zdo, Vector3 bubblePosition)
        {
            var upgrades = 0;
            var available = 0;
            for (var i = 0; i < StationKeys.Length; i++)
            {
                var uid = zdo.GetZDOID(StationKeys[i]);
                var instance = uid == ZDOID.None ? null : ZNetScene.instance.FindInstance(uid);
                var station = instance ? instance.GetComponent<CraftingStation>() : null;
                if (station == null)
                {
                    return null;
                }

                upgrades += CountUpgrades(station);
                available += CountAvailableUpgrades(station);
            }

            // Optional stations are not claimed: the best one in reach counts for every bubble.
            foreach (var prefab in OptionalStationPrefabs)
            {
                var station = FindOptionalStation(prefab, bubblePosition);
                if (station != null)
                {
                    upgrades += CountUpgrades(station);
                    available += CountAvailableUpgrades(station);
                }
            }

            var progress = available > 0 ? Mathf.Clamp01(upgrades / (float)available) : 0f;
            return (Mathf.Lerp(BubbleConfig.BaseRadius.Value, BubbleConfig.FullRadius.Value, progress), upgrades);
        }

        // The built one of a kind in reach with the most upgrades, then the nearest.
        private static CraftingStation FindOptionalStation(string prefab, Vector3 point)
        {
            var within = new List<CraftingStation>();
            string name = null;
            foreach (var station in CraftingStation.m_allStations)
            {
                if (station == null || Utils.GetPrefabName(station.gameObject) != prefab)
                {
                    continue;
                }

                name = station.m_name;
                var horizontal = point;
                horizontal.y = station.transform.position.y;
                if (Vector3.Distance(station.transform.position, horizontal) < station.GetStationBuildRange())
                {
                    within.Add(station);
                }
            }

            var built = name != null ? CraftingStation.HaveBuildStationInRange(name, point) : null;
            if (built != null && !within.Contains(built))
            {
                within.Add(built);
            }

            CraftingStation best = null;
            var bestScore = default((int upgrades, float nearness));
            foreach (var station in within)
            {
                var score = (CountUpgrades(station), -Utils.DistanceXZ(station.transform.position, point));
                if (best == null || score.CompareTo(bestScore) > 0)
                {
                    best = station;
                    bestScore = score;
                }
            }

            return best;
        }

        private static int CountUpgrades(CraftingStation station)
        {
            var attached = new HashSet<string>();
            foreach (var extension in StationExtension.m_allExtensions)
            {
                if (extension == null || extension.m_craftingStation == null ||
                    extension.m_craftingStation.m_name != station.m_name ||
                    Vector3.Distance(extension.transform.position, station.transform.position) >=
                    extension.m_maxStationDistance)
                {
                    continue;
                }

                attached.Add(Utils.GetPrefabName(extension.gameObject));
            }

            return attached.Count;
        }

        private static int CountAvailableUpgrades(CraftingStation station)
        {
            // The prefab list doesn't change, so what a kind of station can be given is
            // worked out only once.
            if (!MaxUpgrades.TryGetValue(station.m_name, out var max))
            {
                var available = new HashSet<string>();
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var extension = prefab ? prefab.GetComponent<StationExtension>() : null;
                    if (extension != null && extension.m_craftingStation != null &&
                        extension.m_craftingStation.m_name == station.m_name)
                    {
                        available.Add(prefab.name);
                    }
                }

                max = available.Count;
                MaxUpgrades[station.m_name] = max;
            }

            return max;
        }

        // Shows, colours, places and scales the dome.
        private void LateUpdate()
        {
            if (_field == null || _shield == null || _shield.m_shieldDome == null)
            {
                return;
            }

            var radius = _shield.m_radius;
            var shown = radius > 0.1f && !_collapsed && !IsOff;
            if (_field.gameObject.activeSelf != shown)
            {
                _field.gameObject.SetActive(shown);
            }

            if (!shown)
            {
                return;
            }

            // The colour eases towards the generator's fuel ratio rather than snapping to it.
            var actual = _shield.GetFuelRatio();
            _shownFuel = _shownFuel < 0f ? actual : Mathf.MoveTowards(_shownFuel, actual, FadeSpeed * Time.deltaTime);

            if (!Mathf.Approximately(_shownFuel, _appliedFuel))
            {
                _appliedFuel = _shownFuel;
                ApplyFuelLook(_shownFuel);
            }

            // The same centre the game uses for everything that asks where it is.
            _field.position = _shield.m_shieldDome.transform.position;
            _field.localScale = Vector3.one * (radius / _fieldUnitRadius);

            UpdateMerge();
        }

        // The merged mesh is rebuilt only when one of the overlapping domes moves or changes size.
        private readonly List<Plane> _cuts = new List<Plane>();
        private readonly List<Vector4> _mergeKey = new List<Vector4>();
        private readonly List<Vector4> _newMergeKey = new List<Vector4>();
        private Mesh _baseMesh;
        private Mesh _mergedMesh;

        private bool FieldShown => _field != null && _shield != null && _shield.m_shieldDome != null &&
                                   _shield.m_radius > 0.1f && !_collapsed && !IsOff;

        private void UpdateMerge()
        {
            if (_baseMesh == null)
            {
                return;
            }

            var centre = _shield.m_shieldDome.transform.position;
            var radius = _shield.m_radius;
            var engulfing = false;

            _newMergeKey.Clear();
            _newMergeKey.Add(new Vector4(centre.x, centre.y, centre.z, radius));

            _cuts.Clear();
            foreach (var zone in Instances)
            {
                if (zone == this || !zone.FieldShown)
                {
                    continue;
                }

                var otherCentre = zone._shield.m_shieldDome.transform.position;
                var otherRadius = zone._shield.m_radius;
                var offset = otherCentre - centre;
                var distance = offset.magnitude;

                if (distance >= radius + otherRadius)
                {
                    continue;
                }

                var covered = distance + radius <= otherRadius + 0.01f;
                var covers = distance + otherRadius <= radius + 0.01f;
                if (covers && !covered)
                {
                    continue; // the other dome lies wholly inside this one
                }

                _newMergeKey.Add(new Vector4(otherCentre.x, otherCentre.y, otherCentre.z, otherRadius));

                if (covered)
                {
                    // This dome lies wholly inside the other and is hidden. Of two equal
                    // domes only one is hidden, picked by instance id.
                    engulfing |= !covers || GetInstanceID() > zone.GetInstanceID();
                    continue;
                }

                // The plane through the circle where the two spheres meet, in the field's local space.
                var normal = offset / distance;
                var toPlane = (distance * distance + radius * radius - otherRadius * otherRadius) / (2f * distance);
                var onWorld = centre + normal * toPlane;
                var localNormal = _field.InverseTransformDirection(normal).normalized;
                _cuts.Add(new Plane(localNormal, _field.InverseTransformPoint(onWorld)));
            }

            if (SameMergeKey())
            {
                return;
            }

            _mergeKey.Clear();
            _mergeKey.AddRange(_newMergeKey);

            var mesh = _baseMesh;
            if (engulfing || _cuts.Count > 0)
            {
                if (_mergedMesh == null)
                {
                    _mergedMesh = new Mesh { name = "HB_MergedField" };
                    _mergedMesh.MarkDynamic();
                }

                if (engulfing)
                {
                    _mergedMesh.Clear();
                }
                else
                {
                    FieldClipper.Build(_baseMesh, _cuts, _mergedMesh);
                }

                mesh = _mergedMesh;
            }

            foreach (var filter in _fieldFilters)
            {
                if (filter.sharedMesh != mesh)
                {
                    filter.sharedMesh = mesh;
                }
            }
        }

        private bool SameMergeKey()
        {
            if (_mergeKey.Count != _newMergeKey.Count)
            {
                return false;
            }

            for (var i = 0; i < _mergeKey.Count; i++)
            {
                if ((_mergeKey[i] - _newMergeKey[i]).sqrMagnitude > 0.000001f)
                {
                    return false;
                }
            }

            return true;
        }

        // The lights, sounds and particles that switching off stopped, to be restarted
        // when switched on again.
        private readonly List<Behaviour> _silenced = new List<Behaviour>();
        private readonly List<ParticleSystem> _stopped = new List<ParticleSystem>();

        // How far past the edge someone stepping out is put.
        private const float ExitClearance = 1.5f;

        // How often, at most, the low-fuel message comes back.
        private const float FuelWarningRepeat = 300f;
    }
}
