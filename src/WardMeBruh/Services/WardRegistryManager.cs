/*
 * Keeps an in-memory registry of placed wards, keyed by network object id, in two maps: base
 * entries (main and sub-wards) and extension entries that point at a parent base. RegisterOrUpdate
 * reads a ward's ZDO and routes it into one map. For an extension it also finds a covering main
 * base when no parent is set, and copies the parent's rune count and level onto it. Unregister
 * drops an entry, re-homes the extensions of a removed base and updates the open ward window. The
 * player queries prune entries whose ZDO is gone (server only), repair parent links, then list
 * extensions as synthetic KnownWard rows. Pack and Unpack carry both maps as two counted sections,
 * bases first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.UI;

namespace WardMeBruh.Services
{
    /// <summary>
    /// All state is in the two dictionaries. RegisterOrUpdate and the repair pass take an id out of
    /// one map before putting it in the other, so a locally registered ward normally sits in only
    /// one of them.
    /// </summary>
    public sealed class WardRegistryManager
    {
        /// <summary>
        /// The instance is built on the first read of Instance. The private constructor stops any
        /// other instance from being created.
        /// </summary>
        private static readonly Lazy<WardRegistryManager> _lazy =
            new Lazy<WardRegistryManager>(() => new WardRegistryManager());

        public static WardRegistryManager Instance => _lazy.Value;

        /// <summary>
        /// Holds Main and SubWard entries. It also holds Extension-typed entries for which no
        /// parent base could be found; ValidateAndRepairChildWardParents retries linking those
        /// later.
        /// </summary>
        private readonly Dictionary<ZDOID, KnownWard> _knownWards = new Dictionary<ZDOID, KnownWard>();
        /// <summary>
        /// Holds extensions that have a parent id. Their ownership and names are resolved through
        /// the parent when lists are built.
        /// </summary>
        private readonly Dictionary<ZDOID, KnownExtensionWard> _extensionWards = new Dictionary<ZDOID, KnownExtensionWard>();

        /// <summary>
        /// Counts base-map entries only; extensions are counted separately by ExtensionCount.
        /// </summary>
        public int Count => _knownWards.Count;
        public int ExtensionCount => _extensionWards.Count;

        private WardRegistryManager() { }

        /// <summary>
        /// Returns true only when the registry changed. It returns false for a null or invalid ZDO,
        /// and when the stored entry already matches every compared field.
        /// </summary>
        public bool RegisterOrUpdate(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;

            ZDOID id = zdo.m_uid;
            string name = zdo.GetString(WardZdoKeys.CustomName, "Ward");
            Vector3 pos = zdo.GetPosition();
            long creatorId = zdo.GetLong(ZDOVars.s_creator, 0L);
            string creatorName = zdo.GetString(ZDOVars.s_creatorName, "Unknown");
            // The radius is the ZDO value, or a default when the key is missing. The default is
            // the progression baseline when the progression option is on, otherwise 30. The result
            // is clamped to 1..100, so a stored 250 becomes 100 and 0.5 becomes 1.
            float radius = Mathf.Clamp(zdo.GetFloat(WardZdoKeys.Radius, ConfigRegistry.EnableProgressionSystem != null && ConfigRegistry.EnableProgressionSystem.Value ? WardProgressionService.BaselineRadius : 30f), 1f, 100f);
            bool isEnabled = zdo.GetBool(ZDOVars.s_enabled, true);
            ZDOID parentId = zdo.GetZDOID(WardZdoKeys.ParentWard);
            // A ZDO without a type key is treated as a Main ward.
            WardType type = (WardType)zdo.GetInt(WardZdoKeys.WardType, (int)WardType.Main);

            // Route Extension Wards properly
            if (type == WardType.Extension)
            {
                // For a parentless extension, the nearest main base whose radius contains its
                // centre is chosen first. Failing that, any base whose circle overlaps the
                // extension's circle is used. For example, a base of radius 30 that is 45m away
                // links an extension of radius 20, because 45 <= 30 + 20.
                if (parentId == ZDOID.None)
                {
                    // Extension ward missing parent link? Discover it automatically
                    var bases = GetLivingMainBases();
                    var covering = FindCoveringMainBase(pos, bases);
                    if (covering == null)
                    {
                        // Fallback: check if any base covers its radius edge
                        foreach (var b in bases)
                        {
                            // The overlap fallback takes the first match in dictionary order, not
                            // the nearest one.
                            if (Utils.DistanceXZ(b.Position, pos) <= (b.Radius + radius))
                            {
                                covering = b;
                                break;
                            }
                        }
                    }

                    if (covering != null)
                    {
                        parentId = covering.Id;
                        // The discovered parent is written back to the ZDO, so later reads and
                        // other peers see the link.
                        zdo.Set(WardZdoKeys.ParentWard, parentId);
                    }
                }

                // When no parent is found, this block is skipped and the extension is stored in
                // _knownWards with Type Extension by the code below.
                if (parentId != ZDOID.None)
                {
                    // Move to extension registry
                    if (_knownWards.ContainsKey(id))
                    {
                        _knownWards.Remove(id);
                    }

                    // Only the fields KnownExtensionWard stores are compared. Vector3 == in Unity
                    // is an approximate comparison, so tiny position jitter does not count as a
                    // change.
                    if (_extensionWards.TryGetValue(id, out KnownExtensionWard existingExt) &&
                        existingExt.ParentId == parentId &&
                        existingExt.Position == pos &&
                        Mathf.Approximately(existingExt.Radius, radius) &&
                        existingExt.IsEnabled == isEnabled)
                    {
                        return false;
                    }

                    // A new object replaces any existing entry, so earlier references to the old
                    // entry no longer track the registry.
                    _extensionWards[id] = new KnownExtensionWard(id, parentId, pos, radius, isEnabled);

                    // Immediately mirror the parent base's rune count to this extension's ZDO
                    if (ZDOMan.instance != null)
                    {
                        ZDO parentZdo = ZDOMan.instance.GetZDO(parentId);
                        if (parentZdo != null && parentZdo.IsValid())
                        {
                            int parentRunes = parentZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
                            int parentLevel = parentZdo.GetInt(WardZdoKeys.ProgressionLevel, 0);
                            // A parent with zero runes is not copied. The extension keeps whatever
                            // value its ZDO already has.
                            if (parentRunes != 0)
                            {
                                int currentRunes = zdo.GetInt(WardZdoKeys.AttunedRunes, 0);
                                // The level is copied only together with a rune change. A parent
                                // whose level changed while its runes stayed the same is not
                                // mirrored here.
                                if (currentRunes != parentRunes)
                                {
                                    zdo.Set(WardZdoKeys.AttunedRunes, parentRunes, false);
                                    zdo.Set(WardZdoKeys.ProgressionLevel, parentLevel, false);
                                }
                            }
                        }
                    }

                    WardMeBruh.Log.Debug($"[Registry] Registered Extension Ward {id} -> Parent Base: {parentId}. Total Extensions: {_extensionWards.Count}");
                    return true;
                }
            }

            // Reaching this point means the ward is a base entry or an unlinked extension. Any
            // stale extension entry is dropped so the id lives in only one map.
            if (_extensionWards.ContainsKey(id))
            {
                _extensionWards.Remove(id);
            }

            // Every stored field, including creator and parent, must match for the call to count
            // as a no-op.
            if (_knownWards.TryGetValue(id, out KnownWard existingWard) &&
                existingWard.Name == name &&
                existingWard.Position == pos &&
                existingWard.CreatorId == creatorId &&
                existingWard.CreatorName == creatorName &&
                Mathf.Approximately(existingWard.Radius, radius) &&
                existingWard.IsEnabled == isEnabled &&
                existingWard.Type == type &&
                existingWard.ParentId == parentId)
            {
                return false;
            }

            _knownWards[id] = new KnownWard(id, name, pos, creatorId, creatorName, radius, isEnabled, type, parentId);

            WardMeBruh.Log.Debug($"[Registry] Registered/Updated Ward {id} ('{name}', Type: {type}). Total Bases: {_knownWards.Count}");
            return true;
        }

        /// <summary>
        /// Mutates the existing entry objects in place. Unknown ids are ignored, and an id present
        /// in both maps is updated in both.
        /// </summary>
        public void UpdateWardEnabled(ZDOID id, bool isEnabled)
        {
            if (_knownWards.TryGetValue(id, out KnownWard existing))
            {
                existing.IsEnabled = isEnabled;
            }
            if (_extensionWards.TryGetValue(id, out KnownExtensionWard existingExt))
            {
                existingExt.IsEnabled = isEnabled;
            }
        }

        /// <summary>
        /// The role and comfort caches are invalidated first, even when the id is not registered at
        /// all.
        /// </summary>
        public void Unregister(ZDOID id)
        {
            WardRoleManager.InvalidateWard(id);
            WardComfortService.InvalidateCache(id);

            // Removing a base orphans any extension pointing at it. Those extensions are re-homed
            // below.
            if (_knownWards.Remove(id))
            {
                WardMeBruh.Log.Debug($"[Registry] Unregistered Ward {id}. Remaining Wards: {_knownWards.Count}");

                // Find any extension wards belonging to this deleted base
                List<ZDOID> orphanedExtIds = null;
                // Ids are collected first because RegisterOrUpdate, called further down, modifies
                // _extensionWards, and a dictionary cannot change while it is being enumerated.
                foreach (var kvp in _extensionWards)
                {
                    if (kvp.Value.ParentId == id)
                    {
                        if (orphanedExtIds == null) orphanedExtIds = new List<ZDOID>();
                        orphanedExtIds.Add(kvp.Key);
                    }
                }
                if (orphanedExtIds != null)
                {
                    for (int i = 0; i < orphanedExtIds.Count; i++)
                    {
                        ZDOID orphanId = orphanedExtIds[i];
                        _extensionWards.Remove(orphanId);
                        ZDO orphanZdo = ZDOMan.instance?.GetZDO(orphanId);
                        if (orphanZdo != null && orphanZdo.IsValid())
                        {
                            // Clearing the link makes RegisterOrUpdate search again for a covering
                            // base. The deleted base is already gone from _knownWards, so it
                            // cannot be picked again. With no other base nearby, the extension
                            // ends up in _knownWards as an unlinked Extension entry.
                            orphanZdo.Set(WardZdoKeys.ParentWard, ZDOID.None);
                            RegisterOrUpdate(orphanZdo);
                        }
                    }
                }
            }
            // This runs whether or not the id was a base, so an extension id is removed here too.
            if (_extensionWards.Remove(id))
            {
                WardMeBruh.Log.Debug($"[Registry] Unregistered Extension Ward {id}. Remaining Extensions: {_extensionWards.Count}");
            }

            // When the window is open on the removed ward it closes; otherwise only its ward
            // selector is refreshed.
            if (WardMainWindow.Instance != null && WardMainWindow.Instance.IsOpen)
            {
                if (WardMainWindow.Instance.ActiveWardId == id)
                {
                    WardMainWindow.Instance.Close();
                }
                else
                {
                    WardMainWindow.Instance.RefreshRemoteSelector();
                }
            }
        }

        /// <summary>
        /// Only acts on the server while ZDOMan exists. Clients keep whatever registry the server
        /// last sent them.
        /// </summary>
        public void PruneDeadWards()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;

            List<ZDOID> toRemove = null;
            // Removals are deferred until both scans finish, because Unregister modifies both
            // dictionaries.
            List<KnownWard> snapshot = new List<KnownWard>(_knownWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                KnownWard ward = snapshot[i];
                if (ZDOMan.instance.GetZDO(ward.Id) == null)
                {
                    if (toRemove == null) toRemove = new List<ZDOID>();
                    toRemove.Add(ward.Id);
                }
            }
            // The live values are enumerated directly here; this loop only reads the map.
            foreach (KnownExtensionWard ext in _extensionWards.Values)
            {
                if (ZDOMan.instance.GetZDO(ext.Id) == null)
                {
                    if (toRemove == null) toRemove = new List<ZDOID>();
                    toRemove.Add(ext.Id);
                }
            }

            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    Unregister(toRemove[i]);
                }
                // A single broadcast follows all the removals, and only when something was
                // removed.
                WardNetworkRouter.BroadcastRegistry();
            }
        }

        /// <summary>
        /// Returns a new list, which is empty when no extension names this parent.
        /// </summary>
        public List<KnownExtensionWard> GetExtensionsForParent(ZDOID parentId)
        {
            List<KnownExtensionWard> list = new List<KnownExtensionWard>();
            List<KnownExtensionWard> snapshot = new List<KnownExtensionWard>(_extensionWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                if (snapshot[i].ParentId == parentId) list.Add(snapshot[i]);
            }
            return list;
        }

        /// <summary>
        /// Looking up an extension id yields its parent base entry. The result is null when the id
        /// is unknown or when the extension's parent is not registered.
        /// </summary>
        public KnownWard GetKnownWard(ZDOID id)
        {
            if (_knownWards.TryGetValue(id, out KnownWard ward)) return ward;

            // If querying an extension ward directly, return its parent base
            if (_extensionWards.TryGetValue(id, out KnownExtensionWard extWard))
            {
                if (_knownWards.TryGetValue(extWard.ParentId, out KnownWard parentWard))
                {
                    return parentWard;
                }
            }
            return null;
        }

        /// <summary>
        /// Pruning has an effect on the server only. The result is a copy of the base entries and
        /// contains no extensions.
        /// </summary>
        public List<KnownWard> GetAllWards()
        {
            PruneDeadWards();
            return new List<KnownWard>(_knownWards.Values);
        }

        /// <summary>
        /// Coverage uses horizontal distance with an inclusive edge. Base entries are tried first,
        /// and extensions only when no base entry covers the point.
        /// </summary>
        public KnownWard GetWardCoveringPoint(Vector3 point, bool requireEnabled = false)
        {
            KnownWard best = null;

            // Priority 1: Main wards and SubWards; SubWards take precedence over Main wards
            foreach (var kvp in _knownWards)
            {
                var ward = kvp.Value;
                if (ward == null) continue;
                if (requireEnabled && !ward.IsEnabled) continue;

                // For example, a point 10m from both a Main ward of radius 40 and a SubWard of
                // radius 60 resolves to the SubWard. Between two covering Main wards of radius 40
                // and 25, the 25 wins. Equal radii keep the first one found.
                if (Utils.DistanceXZ(ward.Position, point) <= ward.Radius)
                {
                    if (best == null)
                    {
                        best = ward;
                    }
                    else if (ward.Type == WardType.SubWard && best.Type != WardType.SubWard)
                    {
                        best = ward;
                    }
                    // A smaller radius wins only when both or neither are sub-areas.
                    else if ((ward.Type == WardType.SubWard) == (best.Type == WardType.SubWard) && ward.Radius < best.Radius)
                    {
                        best = ward;
                    }
                }
            }

            // Returning here means an extension lying inside a base's circle never overrides that
            // base.
            if (best != null) return best;

            // Priority 2: Extension wards resolve to their parent base
            foreach (var kvp in _extensionWards)
            {
                var ext = kvp.Value;
                if (ext == null) continue;
                if (requireEnabled && !ext.IsEnabled) continue;

                if (Utils.DistanceXZ(ext.Position, point) <= ext.Radius)
                {
                    // An extension whose parent is not registered is skipped. The first covering
                    // extension in dictionary order decides the result.
                    if (_knownWards.TryGetValue(ext.ParentId, out KnownWard parent))
                    {
                        return parent;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Once the registry has entries, only Main entries pass. SubWard and Extension-typed
        /// entries return false.
        /// </summary>
        public bool IsBaseWardRegistered(ZDOID id)
        {
            // If the registry is empty (pre-sync), allow optimistically
            if (_knownWards.Count == 0) return true;

            return _knownWards.TryGetValue(id, out KnownWard ward) && ward.Type == WardType.Main;
        }

        /// <summary>
        /// Links unlinked Extension-typed base entries to a main base, relinks sub-wards and
        /// extensions whose parent is missing, then mirrors parent runes onto the extension ZDOs.
        /// Callers run it after PruneDeadWards, so parents that were just pruned are treated as
        /// missing.
        /// </summary>
        private void ValidateAndRepairChildWardParents()
        {
            List<KnownWard> bases = null;
            List<KnownWard> wardSnapshot = new List<KnownWard>(_knownWards.Values);
            List<KnownExtensionWard> extSnapshot;

            for (int i = 0; i < wardSnapshot.Count; i++)
            {
                KnownWard ward = wardSnapshot[i];
                // Extension-typed entries in _knownWards are the ones RegisterOrUpdate could not
                // link.
                if (ward.Type == WardType.Extension)
                {
                    // The main-base list is built once, on first need. Moves in this loop only
                    // touch Extension-typed entries, so the list stays valid.
                    if (bases == null) bases = GetLivingMainBases();

                    // Check if extension actually falls within a registered base
                    KnownWard covering = FindCoveringMainBase(ward.Position, bases);
                    if (covering == null)
                    {
                        foreach (var m in bases)
                        {
                            if (Utils.DistanceXZ(m.Position, ward.Position) <= (m.Radius + ward.Radius))
                            {
                                covering = m;
                                break;
                            }
                        }
                    }

                    if (covering != null)
                    {
                        ward.ParentId = covering.Id;
                        UpdateZdoParent(ward.Id, covering.Id);

                        // Removing from _knownWards here works because the loop walks wardSnapshot
                        // and not the live map.
                        _knownWards.Remove(ward.Id);
                        _extensionWards[ward.Id] = new KnownExtensionWard(ward.Id, covering.Id, ward.Position, ward.Radius, ward.IsEnabled);

                        // Mirror parent attunement to extension
                        if (ZDOMan.instance != null)
                        {
                            ZDO parentZdo = ZDOMan.instance.GetZDO(covering.Id);
                            ZDO extZdo = ZDOMan.instance.GetZDO(ward.Id);
                            if (parentZdo != null && parentZdo.IsValid() && extZdo != null && extZdo.IsValid())
                            {
                                int parentRunes = parentZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
                                int parentLevel = parentZdo.GetInt(WardZdoKeys.ProgressionLevel, 0);
                                // Unlike RegisterOrUpdate, this step copies the parent values even
                                // when the parent's runes are zero.
                                extZdo.Set(WardZdoKeys.AttunedRunes, parentRunes, false);
                                extZdo.Set(WardZdoKeys.ProgressionLevel, parentLevel, false);
                            }
                        }

                        WardMeBruh.Log.Info($"[Registry] Repaired & linked Extension Ward {ward.Id} to Parent Base {covering.Id}");
                    }
                }
                else if (ward.Type == WardType.SubWard)
                {
                    // A sub-ward relinks only to a base that contains its centre, with no overlap
                    // fallback. When none is found, a stale parent id is cleared.
                    if (ward.ParentId == ZDOID.None || !_knownWards.ContainsKey(ward.ParentId))
                    {
                        if (bases == null) bases = GetLivingMainBases();
                        KnownWard covering = FindCoveringMainBase(ward.Position, bases);
                        if (covering != null)
                        {
                            ward.ParentId = covering.Id;
                            UpdateZdoParent(ward.Id, covering.Id);
                        }
                        else if (ward.ParentId != ZDOID.None)
                        {
                            ward.ParentId = ZDOID.None;
                            UpdateZdoParent(ward.Id, ZDOID.None);
                        }
                    }
                }
            }

            // Continuously mirror parent's AttunedRunes to extension ward ZDOs
            extSnapshot = new List<KnownExtensionWard>(_extensionWards.Values);
            for (int i = 0; i < extSnapshot.Count; i++)
            {
                KnownExtensionWard ext = extSnapshot[i];
                // Extensions relink by the same two-step rule used in RegisterOrUpdate: containing
                // base first, then first overlapping base.
                if (ext.ParentId == ZDOID.None || !_knownWards.ContainsKey(ext.ParentId))
                {
                    if (bases == null) bases = GetLivingMainBases();
                    KnownWard covering = FindCoveringMainBase(ext.Position, bases);
                    if (covering == null)
                    {
                        for (int j = 0; j < bases.Count; j++)
                        {
                            KnownWard m = bases[j];
                            if (Utils.DistanceXZ(m.Position, ext.Position) <= (m.Radius + ext.Radius))
                            {
                                covering = m;
                                break;
                            }
                        }
                    }

                    if (covering != null)
                    {
                        ext.ParentId = covering.Id;
                        UpdateZdoParent(ext.Id, covering.Id);
                    }
                    else if (ext.ParentId != ZDOID.None)
                    {
                        ext.ParentId = ZDOID.None;
                        UpdateZdoParent(ext.Id, ZDOID.None);
                    }
                }

                // The parent's values are copied only when its runes are nonzero and differ from
                // the extension's runes.
                if (ext.ParentId != ZDOID.None && ZDOMan.instance != null)
                {
                    ZDO parentZdo = ZDOMan.instance.GetZDO(ext.ParentId);
                    ZDO extZdo = ZDOMan.instance.GetZDO(ext.Id);
                    if (parentZdo != null && parentZdo.IsValid() && extZdo != null && extZdo.IsValid())
                    {
                        int parentRunes = parentZdo.GetInt(WardZdoKeys.AttunedRunes, 0);
                        int parentLevel = parentZdo.GetInt(WardZdoKeys.ProgressionLevel, 0);
                        if (parentRunes != 0 && extZdo.GetInt(WardZdoKeys.AttunedRunes, 0) != parentRunes)
                        {
                            extZdo.Set(WardZdoKeys.AttunedRunes, parentRunes, false);
                            extZdo.Set(WardZdoKeys.ProgressionLevel, parentLevel, false);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Filters the registered entries by type only; it does not look at ZDOs. The result is a
        /// new list.
        /// </summary>
        private List<KnownWard> GetLivingMainBases()
        {
            List<KnownWard> list = new List<KnownWard>();
            List<KnownWard> snapshot = new List<KnownWard>(_knownWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                if (snapshot[i].Type == WardType.Main) list.Add(snapshot[i]);
            }
            return list;
        }

        /// <summary>
        /// Picks the closest centre among bases whose radius contains pos, inclusive. For example,
        /// base A (radius 30) at 20m and base B (radius 50) at 12m gives B. An empty list gives
        /// null.
        /// </summary>
        private static KnownWard FindCoveringMainBase(Vector3 pos, List<KnownWard> bases)
        {
            KnownWard best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < bases.Count; i++)
            {
                KnownWard m = bases[i];
                float d = Utils.DistanceXZ(m.Position, pos);
                if (d <= m.Radius && d < bestDist)
                {
                    best = m;
                    bestDist = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Does nothing when ZDOMan is absent or the ZDO is missing or invalid.
        /// </summary>
        private static void UpdateZdoParent(ZDOID wardId, ZDOID parentId)
        {
            if (ZDOMan.instance != null)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(wardId);
                if (zdo != null && zdo.IsValid())
                {
                    zdo.Set(WardZdoKeys.ParentWard, parentId);
                }
            }
        }

        /// <summary>
        /// Same result as GetWardsForPlayer, so wards where the player holds a Resident role are
        /// included as well as owned ones.
        /// </summary>
        public List<KnownWard> GetPlayerWards(long playerId)
        {
            return GetWardsForPlayer(playerId);
        }

        /// <summary>
        /// Ownership only, with no role checks. It prunes and repairs first, registers loaded
        /// wards, then gathers owned bases, owned extensions and the parents those reference.
        /// </summary>
        public List<KnownWard> GetPlayerOwnedWards(long playerId)
        {
            PruneDeadWards();
            ValidateAndRepairChildWardParents();

            List<KnownWard> list = new List<KnownWard>();
            // A zero player id returns an empty list, but only after pruning and repair have
            // already run.
            if (playerId == 0L) return list;

            // 1. Register any loaded PrivateAreas not yet known to the registry
            if (PrivateArea.m_allAreas != null)
            {
                for (int i = 0; i < PrivateArea.m_allAreas.Count; i++)
                {
                    PrivateArea pa = PrivateArea.m_allAreas[i];
                    if (pa != null && pa.m_nview != null && pa.m_nview.IsValid())
                    {
                        ZDO zdo = pa.m_nview.GetZDO();
                        if (zdo != null && !_knownWards.ContainsKey(zdo.m_uid) && !_extensionWards.ContainsKey(zdo.m_uid))
                        {
                            RegisterOrUpdate(zdo);
                        }
                    }
                }
            }

            // 2. BASE WARDS LOOKUP
            List<KnownWard> snapshot = new List<KnownWard>(_knownWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                KnownWard ward = snapshot[i];
                long ownerId = ward.CreatorId;

                // When the cached creator is 0, the ZDO value decides the match. If that value
                // differs, the registry entry is refreshed through RegisterOrUpdate.
                if (ownerId == 0L && ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(ward.Id);
                    if (zdo != null)
                    {
                        ownerId = zdo.GetLong(ZDOVars.s_creator, 0L);
                        if (ownerId != ward.CreatorId)
                        {
                            RegisterOrUpdate(zdo);
                        }
                    }
                }

                if (ownerId == playerId)
                {
                    list.Add(ward);
                }
            }

            // 3. EXTENSION WARDS LOOKUP
            List<KnownExtensionWard> extSnapshot = new List<KnownExtensionWard>(_extensionWards.Values);
            for (int i = 0; i < extSnapshot.Count; i++)
            {
                KnownExtensionWard ext = extSnapshot[i];
                
                // An extension counts as owned when either its own ZDO creator or its parent's
                // creator equals the player.
                KnownWard parent = null;
                if (ext.ParentId != ZDOID.None)
                {
                    _knownWards.TryGetValue(ext.ParentId, out parent);
                }

                long ownerId = parent != null ? parent.CreatorId : 0L;
                string parentName = parent != null ? parent.Name : "Ward";
                string parentCreator = parent != null ? parent.CreatorName : "Unknown";

                ZDO extZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ext.Id) : null;
                long extOwnerId = extZdo != null ? extZdo.GetLong(ZDOVars.s_creator, 0L) : 0L;
                string extCustomName = extZdo != null ? extZdo.GetString(WardZdoKeys.CustomName, null) : null;
                string extCreatorName = extZdo != null ? extZdo.GetString(ZDOVars.s_creatorName, null) : null;

                // When the parent is not registered, or its cached creator is 0, the owner, name
                // and creator name are read from the parent ZDO instead.
                if (ownerId == 0L && ext.ParentId != ZDOID.None && ZDOMan.instance != null)
                {
                    ZDO parentZdo = ZDOMan.instance.GetZDO(ext.ParentId);
                    if (parentZdo != null)
                    {
                        ownerId = parentZdo.GetLong(ZDOVars.s_creator, 0L);
                        parentName = parentZdo.GetString(WardZdoKeys.CustomName, parentName);
                        parentCreator = parentZdo.GetString(ZDOVars.s_creatorName, parentCreator);
                    }
                }

                // The nonzero checks keep a missing creator (0) from ever matching.
                if ((extOwnerId != 0 && extOwnerId == playerId) || (ownerId != 0 && ownerId == playerId))
                {
                    // The display name is the extension's custom name when it is set. Otherwise it
                    // is the parent name followed by a space and the localized extension label.
                    string displayName = !string.IsNullOrEmpty(extCustomName) ? extCustomName : parentName + " " + "$wmb_ward_type_extension".Localize();
                    string creatorName = !string.IsNullOrEmpty(extCreatorName) ? extCreatorName : parentCreator;
                    long effectiveCreatorId = extOwnerId != 0 ? extOwnerId : ownerId;

                    // A fresh KnownWard is built on every call, so changes made to it never reach
                    // the registry.
                    list.Add(new KnownWard(ext.Id, displayName, ext.Position, effectiveCreatorId, creatorName, ext.Radius, ext.IsEnabled, WardType.Extension, ext.ParentId));
                }
            }

            // 4. PARENT LINK RESOLVER: add missing parents of listed children/extensions
            HashSet<ZDOID> listedIds = new HashSet<ZDOID>();
            for (int i = 0; i < list.Count; i++) listedIds.Add(list[i].Id);

            List<ZDOID> missingParents = null;
            for (int i = 0; i < list.Count; i++)
            {
                KnownWard w = list[i];
                if (w.ParentId != ZDOID.None && !listedIds.Contains(w.ParentId))
                {
                    if (missingParents == null) missingParents = new List<ZDOID>();
                    if (!missingParents.Contains(w.ParentId)) missingParents.Add(w.ParentId);
                }
            }

            if (missingParents != null)
            {
                for (int i = 0; i < missingParents.Count; i++)
                {
                    ZDOID pId = missingParents[i];
                    if (_knownWards.TryGetValue(pId, out KnownWard pWard))
                    {
                        list.Add(pWard);
                        listedIds.Add(pId);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Like GetPlayerOwnedWards, but it also includes entries where the player holds the
        /// Resident role. It neither registers loaded components nor reads the ZDO creator when the
        /// cached one is 0.
        /// </summary>
        public List<KnownWard> GetWardsForPlayer(long playerId)
        {
            PruneDeadWards();
            ValidateAndRepairChildWardParents();

            List<KnownWard> list = new List<KnownWard>();
            if (playerId == 0L) return list;

            List<KnownWard> snapshot = new List<KnownWard>(_knownWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                KnownWard ward = snapshot[i];
                if (ward.CreatorId == playerId)
                {
                    list.Add(ward);
                }
                else if (ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(ward.Id);
                    // For a base entry, the role is checked on that ward's own ZDO.
                    if (zdo != null && WardPermissions.HasRequiredRole(zdo, playerId, WardRole.Resident))
                    {
                        list.Add(ward);
                    }
                }
            }

            List<KnownExtensionWard> extSnapshot = new List<KnownExtensionWard>(_extensionWards.Values);
            for (int i = 0; i < extSnapshot.Count; i++)
            {
                KnownExtensionWard ext = extSnapshot[i];
                
                KnownWard parent = null;
                if (ext.ParentId != ZDOID.None)
                {
                    _knownWards.TryGetValue(ext.ParentId, out parent);
                }

                long ownerId = parent != null ? parent.CreatorId : 0L;
                string parentName = parent != null ? parent.Name : "Ward";
                string parentCreator = parent != null ? parent.CreatorName : "Unknown";

                ZDO extZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ext.Id) : null;
                long extOwnerId = extZdo != null ? extZdo.GetLong(ZDOVars.s_creator, 0L) : 0L;
                string extCustomName = extZdo != null ? extZdo.GetString(WardZdoKeys.CustomName, null) : null;
                string extCreatorName = extZdo != null ? extZdo.GetString(ZDOVars.s_creatorName, null) : null;

                if (ownerId == 0L && ext.ParentId != ZDOID.None && ZDOMan.instance != null)
                {
                    ZDO parentZdo = ZDOMan.instance.GetZDO(ext.ParentId);
                    if (parentZdo != null)
                    {
                        ownerId = parentZdo.GetLong(ZDOVars.s_creator, 0L);
                        parentName = parentZdo.GetString(WardZdoKeys.CustomName, parentName);
                        parentCreator = parentZdo.GetString(ZDOVars.s_creatorName, parentCreator);
                    }
                }

                bool listed = (extOwnerId != 0 && extOwnerId == playerId) || (ownerId != 0 && ownerId == playerId);

                // For an extension, the role is checked on its parent's ZDO, since roles are read
                // from the base.
                if (!listed && ZDOMan.instance != null && ext.ParentId != ZDOID.None)
                {
                    ZDO parentZdo = ZDOMan.instance.GetZDO(ext.ParentId);
                    if (parentZdo != null && WardPermissions.HasRequiredRole(parentZdo, playerId, WardRole.Resident))
                    {
                        listed = true;
                    }
                }

                if (listed)
                {
                    string displayName = !string.IsNullOrEmpty(extCustomName) ? extCustomName : parentName + " " + "$wmb_ward_type_extension".Localize();
                    string creatorName = !string.IsNullOrEmpty(extCreatorName) ? extCreatorName : parentCreator;
                    long effectiveCreatorId = extOwnerId != 0 ? extOwnerId : ownerId;
                    
                    list.Add(new KnownWard(ext.Id, displayName, ext.Position, effectiveCreatorId, creatorName, ext.Radius, ext.IsEnabled, WardType.Extension, ext.ParentId));
                }
            }

            // The same one-level parent resolution as in GetPlayerOwnedWards follows.
            HashSet<ZDOID> listedIds = new HashSet<ZDOID>();
            for (int i = 0; i < list.Count; i++) listedIds.Add(list[i].Id);

            List<ZDOID> missingParents = null;
            for (int i = 0; i < list.Count; i++)
            {
                KnownWard w = list[i];
                if (w.ParentId != ZDOID.None && !listedIds.Contains(w.ParentId))
                {
                    if (missingParents == null) missingParents = new List<ZDOID>();
                    if (!missingParents.Contains(w.ParentId)) missingParents.Add(w.ParentId);
                }
            }

            if (missingParents != null)
            {
                for (int i = 0; i < missingParents.Count; i++)
                {
                    ZDOID pId = missingParents[i];
                    if (_knownWards.TryGetValue(pId, out KnownWard pWard))
                    {
                        list.Add(pWard);
                        listedIds.Add(pId);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The checks run in order: radius cap, then own or manageable territory, then separation
        /// from foreign wards. Success returns true with an empty reason.
        /// </summary>
        public bool ValidateWardPlacement(Vector3 newPos, float newRadius, long playerId, ZDOID currentWardId, out string failureReason)
        {
            // When the config entries are not bound, separation defaults to 50 and the cap to 400.
            float sep = ConfigRegistry.WardSeparationDistance != null ? ConfigRegistry.WardSeparationDistance.Value : 50f;
            float max = ConfigRegistry.MaxWardRadius != null ? ConfigRegistry.MaxWardRadius.Value : 400f;

            // 1. Absolute server-authoritative cap
            if (newRadius > max)
            {
                failureReason = $"Ward radius ({newRadius:F0}m) exceeds the server maximum allowed ({max:F0}m).";
                return false;
            }

            // 2. Territory check: allowed inside a ward the player owns or manages
            KnownWard coveringWard = GetWardCoveringPoint(newPos);
            if (coveringWard != null)
            {
                if (coveringWard.CreatorId == playerId)
                {
                    failureReason = string.Empty;
                    return true;
                }

                if (ZDOMan.instance != null)
                {
                    ZDO coveringZdo = ZDOMan.instance.GetZDO(coveringWard.Id);
                    if (coveringZdo != null && WardPermissions.CanManageWard(coveringZdo, playerId))
                    {
                        failureReason = string.Empty;
                        return true;
                    }
                }
            }

            // 3. Spatial Separation Check
            List<KnownWard> snapshot = new List<KnownWard>(_knownWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                KnownWard existing = snapshot[i];
                // Skipping the ward's own id lets an existing ward be resized without colliding
                // with itself.
                if (existing.Id == currentWardId) continue;
                if (existing.CreatorId == playerId) continue;

                if (ZDOMan.instance != null)
                {
                    ZDO exZdo = ZDOMan.instance.GetZDO(existing.Id);
                    if (exZdo != null && WardPermissions.CanManageWard(exZdo, playerId))
                    {
                        continue;
                    }
                }

                float dist = Utils.DistanceXZ(newPos, existing.Position);
                float required = existing.Radius + newRadius + sep;
                if (dist < required)
                {
                    failureReason = $"Encroaches on {existing.Name}'s territory. Distance is {dist:F0}m, but {required:F0}m is required.";
                    WardMeBruh.Log.Debug($"[Registry] Ward placement rejected for Player {playerId}: {failureReason}");
                    return false;
                }
            }

            failureReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Computes the largest radius that keeps the separation from foreign wards. It starts at
        /// the configured max (defaulting to 100 here) and lowers it to dist - radius - separation
        /// for each foreign ward. For example, a ward 120m away with radius 30 and separation 50
        /// allows 40.
        /// </summary>
        public float GetMaxAllowableSpatialRadius(Vector3 pos, ZDOID currentWardId, long playerId)
        {
            float sep = ConfigRegistry.WardSeparationDistance != null ? ConfigRegistry.WardSeparationDistance.Value : 50f;
            float max = ConfigRegistry.MaxWardRadius != null ? ConfigRegistry.MaxWardRadius.Value : 100f;

            List<KnownWard> snapshot = new List<KnownWard>(_knownWards.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                KnownWard existing = snapshot[i];
                if (existing.Id == currentWardId) continue;
                if (existing.CreatorId == playerId) continue;

                if (ZDOMan.instance != null)
                {
                    ZDO exZdo = ZDOMan.instance.GetZDO(existing.Id);
                    if (exZdo != null && WardPermissions.CanManageWard(exZdo, playerId))
                    {
                        continue;
                    }
                }

                float dist = Utils.DistanceXZ(pos, existing.Position);
                float allowed = dist - existing.Radius - sep;
                if (allowed < max)
                {
                    max = allowed;
                }
            }
            // The result never drops below 10, even when the computed space is smaller or
            // negative.
            return Mathf.Max(10f, max);
        }

        /// <summary>
        /// Layout: a base count and each base, then an extension count and each extension. On the
        /// server, GetAllWards prunes dead entries before they are written.
        /// </summary>
        public ZPackage Pack()
        {
            ZPackage pkg = new ZPackage();
            List<KnownWard> basesOnly = GetAllWards();
            pkg.Write(basesOnly.Count);
            for (int i = 0; i < basesOnly.Count; i++)
            {
                basesOnly[i].Pack(pkg);
            }

            List<KnownExtensionWard> extsOnly = new List<KnownExtensionWard>(_extensionWards.Values);
            pkg.Write(extsOnly.Count);
            for (int i = 0; i < extsOnly.Count; i++)
            {
                extsOnly[i].Pack(pkg);
            }

            return pkg;
        }

        /// <summary>
        /// Replaces both maps with the package contents. A null package leaves the registry
        /// unchanged.
        /// </summary>
        public void Unpack(ZPackage pkg)
        {
            if (pkg == null) return;
            int count = pkg.ReadInt();
            _knownWards.Clear();
            for (int i = 0; i < count; i++)
            {
                KnownWard ward = KnownWard.Unpack(pkg);
                _knownWards[ward.Id] = ward;
            }

            _extensionWards.Clear();
            // The extension section is read only when bytes remain. A package holding only bases
            // therefore leaves the extension map empty.
            if (pkg.GetArray() != null && pkg.Size() > pkg.GetPos())
            {
                int extCount = pkg.ReadInt();
                for (int i = 0; i < extCount; i++)
                {
                    KnownExtensionWard ext = KnownExtensionWard.Unpack(pkg);
                    _extensionWards[ext.Id] = ext;
                }
            }
            WardMeBruh.Log.Debug($"[Registry] Unpacked {count} wards and {_extensionWards.Count} extensions from server into registry");
        }
    }
}
