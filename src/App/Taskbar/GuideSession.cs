/*
 * Tracks one guided walkthrough as a step machine, Idle → Invitation → Search → Return →
 * ThemeGuide → ThemeConfirmation → Idle, plus a set of plugin ids the guide treats as the expected
 * outcome of the Search step. Each transition method acts only from its listed source step and
 * otherwise does nothing. SessionId grows on every begin and reset, so an id captured earlier
 * stops matching once the session ends or restarts. The static helpers are pure functions over the
 * values passed in.
 */
using System;
using System.Collections.Generic;
using Core;

namespace App.Taskbar
{
    internal sealed class GuideSession
    {
        public GuideStep Step { get; private set; }
        public long SessionId { get; private set; }
        public bool IsActive => Step != GuideStep.Idle;

        /// <summary>
        /// True only when eligible, no session is active, the marketplace is closed, and either the
        /// main window is inactive or the app was used; e.g. eligible, inactive, closed, main
        /// window active and app unused gives false.
        /// </summary>
        public static bool CanApplyChange(bool eligible, bool active, bool marketplaceOpen,
            bool mainWindowActive, bool appUsed) =>
            eligible && !active && !marketplaceOpen && (!mainWindowActive || appUsed);

        /// <summary>
        /// A stored value equal to Pending or Handled is kept; any other value maps to Handled if
        /// the user notice was acknowledged, else Pending.
        /// </summary>
        public static PluginGuideInvitationState ResolveSelection(int storedState,
            bool hasAcknowledgedUserNotice) => storedState switch
            {
                (int)PluginGuideInvitationState.Pending => PluginGuideInvitationState.Pending,
                (int)PluginGuideInvitationState.Handled => PluginGuideInvitationState.Handled,
                _ => hasAcknowledgedUserNotice
                    ? PluginGuideInvitationState.Handled
                    : PluginGuideInvitationState.Pending,
            };

        public void BeginSession()
        {
            // Starting while active would bump SessionId and orphan toggles tagged with the
            // running session's id.
            if (IsActive) return;
            SessionId++;
            Step = GuideStep.Invitation;
        }

        public void AdvanceFromStart()
        {
            if (Step == GuideStep.Invitation) Step = GuideStep.Search;
        }

        /// <summary>
        /// Used to drop late results: the id must match and the step must still be Search.
        /// </summary>
        public bool IsCurrentSession(long sessionId) =>
            Step == GuideStep.Search && SessionId == sessionId;

        public bool ContainsPluginId(string pluginId) =>
            expectedPluginIds.Contains(pluginId);

        public void RecordPluginId(string pluginId)
        {
            if (Step == GuideStep.Search) expectedPluginIds.Add(pluginId);
        }

        public void UpdatePluginId(long sessionId, string pluginId, bool requestedEnabled,
            bool succeeded, bool isEnabled)
        {
            // Only applied when the toggle succeeded and ended in the requested state; a mismatch
            // or failure leaves the set unchanged.
            if (!IsCurrentSession(sessionId) || !succeeded || requestedEnabled != isEnabled) return;

            if (isEnabled)
            {
                expectedPluginIds.Add(pluginId);
                return;
            }
            expectedPluginIds.Remove(pluginId);
        }

        public bool TrySelectPlugin(string selectedPluginId)
        {
            if (Step != GuideStep.Search) return false;

            // A null or unrecorded id ends the whole session via Reset rather than staying in
            // Search.
            if (selectedPluginId != null && ContainsPluginId(selectedPluginId))
            {
                Step = GuideStep.Return;
                return true;
            }
            Reset();
            return false;
        }

        public void AdvanceToConfirm()
        {
            if (Step is GuideStep.Invitation or GuideStep.Return) Step = GuideStep.ThemeGuide;
        }

        public void AdvanceToThemeGuide()
        {
            if (Step == GuideStep.ThemeGuide) Step = GuideStep.ThemeConfirmation;
        }

        public bool TryFinish()
        {
            if (Step != GuideStep.ThemeConfirmation) return false;

            Reset();
            return true;
        }

        public void Reset()
        {
            // Incrementing here as well as in BeginSession invalidates ids held by pending toggle
            // callbacks.
            SessionId++;
            Step = GuideStep.Idle;
            expectedPluginIds.Clear();
        }

        /// <summary>
        /// Case-insensitive, so "Abc" and "abc" count as the same plugin id.
        /// </summary>
        private readonly HashSet<string> expectedPluginIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
