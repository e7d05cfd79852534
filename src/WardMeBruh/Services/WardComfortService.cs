/*
 * Computes a ward's comfort level by adding up the comfort of comfort pieces that lie inside the
 * ward, and caches the result per ward for a few seconds. GetWardComfort is the entry point. It
 * returns a cached value keyed by the ward's ZDOID while that value is fresh, and otherwise calls
 * CalculateWardMaxComfort. That method gathers qualifying pieces, orders them with
 * PieceComfortSort and counts one piece per comfort group or name. InvalidateCache and ClearCache
 * drop entries before they expire, and all of this state is static and shared by every ward.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WardMeBruh.Configuration;
using static WardMeBruh.WardMeBruh;

namespace WardMeBruh.Services
{
    /// <summary>
    /// High-performance service to calculate, cache, and apply comfort levels to wards.
    /// </summary>
    public static class WardComfortService
    {
        /// <summary>
        /// Reflected handle to the game's private static comfort-piece set. AccessTools.Field
        /// yields null when no such field exists, and the calculation then uses the radius-search
        /// fallback.
        /// </summary>
        private static readonly FieldInfo _allComfortPiecesField = AccessTools.Field(typeof(Piece), "s_allComfortPieces");
        /// <summary>
        /// Per-ward results keyed by ZDOID. Stale entries are never removed on their own; they are
        /// overwritten when next requested, or dropped by InvalidateCache or ClearCache.
        /// </summary>
        private static readonly Dictionary<ZDOID, CachedComfort> _cache = new Dictionary<ZDOID, CachedComfort>();
        /// <summary>
        /// Reusable buffer for the fallback search. It is cleared before each fill, so a new list
        /// is not allocated on every calculation.
        /// </summary>
        private static readonly List<Piece> _tempPieces = new List<Piece>();
        /// <summary>
        /// Lifetime of a cached value, measured in Time.time seconds.
        /// </summary>
        private const float CacheTtlSeconds = 5f;

        private class CachedComfort
        {
            public int ComfortLevel;
            public float LastUpdateTime;
        }

        /// <summary>
        /// Retrieves the dynamic max comfort level of a specific ward, using a cached value if still valid.
        /// </summary>
        public static int GetWardComfort(PrivateArea ward)
        {
            // A missing or invalid ward gets 1 and nothing is cached, so a later call with a valid
            // network view computes normally.
            if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid())
            {
                return 1;
            }

            ZDOID id = ward.m_nview.GetZDO().m_uid;
            float now = Time.time;

            if (_cache.TryGetValue(id, out CachedComfort cached))
            {
                // Example: a value computed at Time.time 10 is served until 14.99. At 15 it is
                // recalculated and the timestamp moves to 15.
                if (now - cached.LastUpdateTime < CacheTtlSeconds)
                {
                    return cached.ComfortLevel;
                }
            }

            int newComfort = CalculateWardMaxComfort(ward);
            _cache[id] = new CachedComfort
            {
                ComfortLevel = newComfort,
                LastUpdateTime = now
            };

            return newComfort;
        }

        /// <summary>
        /// Invalidates the cached comfort value for a specific ward.
        /// </summary>
        public static void InvalidateCache(ZDOID wardId)
        {
            _cache.Remove(wardId);
        }

        /// <summary>
        /// Clears all cached ward comfort values.
        /// </summary>
        public static void ClearCache()
        {
            _cache.Clear();
        }

        private static int CalculateWardMaxComfort(PrivateArea ward)
        {
            float wardRadius = WardQueryService.GetWardRadius(ward);
            var comfortPieces = new List<Piece>();
            // NameToLayer returns -1 when the layer is not defined. The checks below then skip the
            // layer filter instead of matching layer -1.
            int ghostLayer = LayerMask.NameToLayer("ghost");

            HashSet<Piece> allPieces = null;
            if (_allComfortPiecesField != null)
            {
                try
                {
                    // The "as" cast gives null if the field holds some other type, which also
                    // sends control to the fallback.
                    allPieces = _allComfortPiecesField.GetValue(null) as HashSet<Piece>;
                }
                catch (Exception ex)
                {
                    Log.Warning($"[Ward Comfort] Failed to access s_allComfortPieces: {ex.Message}");
                }
            }

            if (allPieces != null)
            {
                foreach (Piece piece in allPieces)
                {
                    if (piece == null || piece.gameObject == null)
                    {
                        continue;
                    }

                    if (ghostLayer != -1 && piece.gameObject.layer == ghostLayer)
                    {
                        continue;
                    }

                    // Pieces whose comfort is zero or negative add nothing and would only take
                    // part in deduplication.
                    if (piece.GetComfort() <= 0)
                    {
                        continue;
                    }

                    // The ward's own containment test, with zero margin, decides membership, so
                    // the candidate set only has to contain every possible match.
                    if (WardQueryService.IsInsideWard(ward, piece.transform.position, 0f))
                    {
                        comfortPieces.Add(piece);
                    }
                }
            }
            else
            {
                // Fallback radius search when the comfort piece set is unavailable (unoptimized).
                Vector3 wardPosition = ward.transform.position;
                _tempPieces.Clear();
                // The search covers twice the ward radius around the ward's centre; for example,
                // radius 20 searches 40. The containment test below narrows this down.
                Piece.GetAllComfortPiecesInRadius(wardPosition, wardRadius * 2f, _tempPieces);

                for (int i = 0; i < _tempPieces.Count; i++)
                {
                    Piece piece = _tempPieces[i];
                    if (piece == null || piece.gameObject == null)
                    {
                        continue;
                    }

                    if (ghostLayer != -1 && piece.gameObject.layer == ghostLayer)
                    {
                        continue;
                    }

                    if (piece.GetComfort() <= 0)
                    {
                        continue;
                    }

                    if (WardQueryService.IsInsideWard(ward, piece.transform.position, 0f))
                    {
                        comfortPieces.Add(piece);
                    }
                }
            }

            // Sort using vanilla Piece.SortByComfort logic
            comfortPieces.Sort(PieceComfortSort);

            // The sum starts at 2 before any piece is added, so a ward with no qualifying pieces
            // returns 2.
            int comfortLevel = 2;
            for (int i = 0; i < comfortPieces.Count; i++)
            {
                Piece piece = comfortPieces[i];
                // Sorting puts pieces of the same group, or with the same name, next to each
                // other, with the highest comfort first, so only the first piece of each run is
                // counted. Example: group G pieces with comfort 2 and 1, plus an ungrouped piece
                // with comfort 1, give 2 + 2 + 1 = 5. Pieces of group None are deduplicated by
                // name only.
                if (i > 0)
                {
                    Piece prev = comfortPieces[i - 1];
                    if ((piece.m_comfortGroup != Piece.ComfortGroup.None && piece.m_comfortGroup == prev.m_comfortGroup) ||
                        piece.m_name == prev.m_name)
                    {
                        continue;
                    }
                }
                comfortLevel += piece.GetComfort();
            }

            return comfortLevel;
        }

        /// <summary>
        /// Orders pieces by comfort group value ascending, then by comfort descending, then by name
        /// in reverse ordinal order. This keeps the highest-comfort member of each group first.
        /// </summary>
        private static int PieceComfortSort(Piece x, Piece y)
        {
            if (x.m_comfortGroup != y.m_comfortGroup)
            {
                return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
            }

            float comfortX = x.GetComfort();
            float comfortY = y.GetComfort();
            if (!Mathf.Approximately(comfortX, comfortY))
            {
                return comfortY.CompareTo(comfortX);
            }

            return string.CompareOrdinal(y.m_name, x.m_name);
        }
    }
}
