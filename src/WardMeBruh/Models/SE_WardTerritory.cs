/*
 * A status effect that stays on a character while it stands inside a ward. Setup runs
 * UpdateTerritoryData at once, and UpdateStatusEffect runs it again every half second. Each run
 * looks up the covering ward and removes the effect when there is none. Otherwise it caches the
 * effective ward's id, name, role, creator and radius, plus the admin flag. GetIconText and
 * GetTooltipString build their text from those cached fields, re-fetching the ward ZDO by the
 * cached id to get the role's display name.
 */
using System.Text;
using UnityEngine;
using WardMeBruh.Configuration;
using WardMeBruh.Services;
using WardMeBruh.UI;

namespace WardMeBruh.Models
{
    public class SE_WardTerritory : StatusEffect
    {
        /// <summary>
        /// Hashed from the same string that Setup assigns as the effect's name, so
        /// RemoveStatusEffect with this hash removes this effect.
        /// </summary>
        public static readonly int EffectHash = StringExtensionMethods.GetStableHashCode("SE_WardTerritory");

        private WardRole _currentRole = WardRole.Guest;
        private int _currentRoleId = 0;
        private bool _isAdmin = false;

        private ZDOID _effectiveWardId = ZDOID.None;
        private string _baseName = "$wmb_ward_territory".Localize();
        private string _creatorName = "Unknown";
        private float _wardRadius = 32f;

        private float _timeSinceLastUpdate = 0f;
        private const float UpdateIntervalSeconds = 0.5f;

        public override void Setup(Character character)
        {
            base.Setup(character);
            base.name = "SE_WardTerritory";
            m_name = "$wmb_ward_territory".Localize();
            m_icon = WardIconHelper.GetWardIcon();
            
            // Filling the cached data right away gives the icon text real values before the first
            // throttled tick.
            UpdateTerritoryData();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            if (m_character == null) return;

            _timeSinceLastUpdate += dt;
            if (_timeSinceLastUpdate < UpdateIntervalSeconds) return;
            // The timer is reset to zero rather than reduced by the interval. With dt = 0.2, for
            // example, the timer reads 0.2, 0.4 and then 0.6, which triggers an update and resets
            // to 0.
            _timeSinceLastUpdate = 0f;

            UpdateTerritoryData();
        }

        private void UpdateTerritoryData()
        {
            if (m_character == null) return;

            PrivateArea coveringWard = WardQueryService.GetCoveringWard(m_character.transform.position, 0f);
            // A character that is not a player gets id 0, which GetPlayerRole treats as Guest and
            // IsAdmin treats as not an admin.
            long characterId = m_character is Player player ? player.GetPlayerID() : 0L;

            if (coveringWard == null || coveringWard.m_nview == null || !coveringWard.m_nview.IsValid())
            {
                if (m_character.GetSEMan() != null)
                {
                    // The effect removes itself, so it ends as soon as the character is outside
                    // every ward.
                    m_character.GetSEMan().RemoveStatusEffect(EffectHash);
                }
                return;
            }

            ZDO wardZdo = WardQueryService.GetEffectiveWardZdo(coveringWard.m_nview.GetZDO());
            _effectiveWardId = wardZdo != null ? wardZdo.m_uid : ZDOID.None;
            
            // The custom name is read from the effective ward ZDO. If that key is unset, the
            // covering piece's m_name is used, and if the result is empty, a localized default
            // name is used.
            _baseName = wardZdo.GetString(WardZdoKeys.CustomName, coveringWard.m_name);
            if (string.IsNullOrEmpty(_baseName))
            {
                _baseName = "$wmb_default_ward_name".Localize();
            }

            _currentRole = WardPermissions.GetPlayerRole(wardZdo, characterId);
            _currentRoleId = WardRoleManager.GetPlayerRoleId(wardZdo, characterId);
            _isAdmin = WardPermissions.IsAdmin(characterId);
            _creatorName = wardZdo.GetString(ZDOVars.s_creatorName, "Unknown");
            // The radius comes from the covering ward itself, not from the effective ward ZDO.
            _wardRadius = WardQueryService.GetWardRadius(coveringWard);

            m_name = _baseName;
            if (m_icon == null)
            {
                m_icon = WardIconHelper.GetWardIcon();
            }
        }

        public override string GetIconText()
        {
            // The ZDO is looked up again on every call from the cached id. When ZDOMan is not
            // running or no ward is cached, null is passed instead.
            string roleName = WardRoleManager.GetRoleDisplayName(ZDOMan.instance != null && _effectiveWardId != ZDOID.None ? ZDOMan.instance.GetZDO(_effectiveWardId) : null, _currentRoleId);
            
            if (_isAdmin)
            {
                return roleName + "\n[Server Admin]";
            }

            return roleName;
        }

        public override string GetTooltipString()
        {
            string roleText = WardRoleManager.GetRoleDisplayName(ZDOMan.instance != null && _effectiveWardId != ZDOID.None ? ZDOMan.instance.GetZDO(_effectiveWardId) : null, _currentRoleId);
            
            StringBuilder sb = new StringBuilder();
            // _baseName is localized again here, so a stored "$"-token name, such as the default
            // name, renders as translated text.
            sb.AppendLine($"<color=#fcd34d>{WardLocalizationExtensions.Localize("$wmb_territory_label")}</color> {WardLocalizationExtensions.Localize(_baseName)}");
            sb.AppendLine($"<color=#38bdf8>{WardLocalizationExtensions.Localize("$wmb_clearance_label")}</color> {roleText}");

            if (_isAdmin)
            {
                sb.AppendLine("<color=#f87171>[Server Admin]</color>");
            }

            sb.AppendLine($"<color=#9ca3af>{WardLocalizationExtensions.Localize("$wmb_owner_label")}</color> {_creatorName}");
            // F0 rounds the radius to a whole number, so 32.4 shows as "32".
            sb.AppendLine($"<color=#9ca3af>{WardLocalizationExtensions.Localize("$wmb_perimeter_label")}</color> {_wardRadius:F0}{WardLocalizationExtensions.Localize("$wmb_meters")}");

            // The shield line is worked out live rather than from cached data. With no character
            // or no covering ward, it shows the inactive text.
            PrivateArea coveringWard = m_character != null ? WardQueryService.GetCoveringWard(m_character.transform.position, 0f) : null;
            if (coveringWard != null && coveringWard.IsEnabled())
            {
                sb.AppendLine($"<color=#4ade80>{WardLocalizationExtensions.Localize("$wmb_shield_active_desc")}</color>");
            }
            else
            {
                sb.AppendLine($"<color=#ef4444>{WardLocalizationExtensions.Localize("$wmb_shield_inactive_desc")}</color>");
            }

            return sb.ToString();
        }
    }
}
