using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using UnityEngine;

namespace GangBeastsAI
{
    /// <summary>
    /// Waves mode: five waves of beasts (or endless survival) come at the player, each one bigger
    /// than the last, with a short break and a toast between waves.
    /// </summary>
    public static class WavesMinigame
    {
        private const int FiveWaveRunLength = 5;
        private const float BreakSeconds = 4f;

        private static bool _endless;
        private static int _wave;
        /// <summary>-1 while no break runs; otherwise the time the next wave spawns.</summary>
        private static float _nextWaveTime = -1f;
        private static readonly List<GangBeastBrain> _waveEnemies = new(16);

        public static bool IsActive { get; private set; }

        public static void SendToast(string title, string message, NotificationType type, float seconds)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = title,
                    Message = message,
                    Type = type,
                    PopupLength = seconds,
                    ShowTitleOnPopup = true,
                });
            }
            catch { }
        }

        /// <summary>endless false runs five waves, true runs endless survival.</summary>
        public static void StartWaves(bool endless)
        {
            StopWaves(triggerPlayerRagdollMercy: false);
            _endless = endless;
            _wave = 0;
            IsActive = true;
            SpawnNextWave();
        }

        /// <summary>
        /// Ends the run and leaves the beasts standing; "Clear All Gang Beasts" removes them.
        /// With mercy, a knocked-down player is stood up.
        /// </summary>
        public static void StopWaves(bool triggerPlayerRagdollMercy)
        {
            if (IsActive)
                SendToast("Waves Stopped", $"The run ended on wave {_wave}.", NotificationType.Information, 2.5f);
            IsActive = false;
            _nextWaveTime = -1f;
            _waveEnemies.Clear();

            if (triggerPlayerRagdollMercy && Player.RigManager != null && RagdollPlayerBridge.IsPlayerRagdolled(Player.PhysicsRig))
                RagdollPlayerBridge.UnragdollPlayerRig(Player.RigManager);
        }

        public static void OnUpdate()
        {
            if (!IsActive) return;

            if (_nextWaveTime >= 0f)
            {
                if (Time.time >= _nextWaveTime)
                {
                    _nextWaveTime = -1f;
                    SpawnNextWave();
                }
                return;
            }

            // A destroyed enemy reads as null, so a cleared-away beast also counts as gone.
            for (int i = 0; i < _waveEnemies.Count; i++)
            {
                GangBeastBrain e = _waveEnemies[i];
                if (e != null && !e.IsDefeatedInWaves) return;
            }

            if (!_endless && _wave >= FiveWaveRunLength)
            {
                SendToast("VICTORY!", "All 5 waves beaten! The gang is done for.", NotificationType.Success, 4f);
                // Cleared first so StopWaves does not add its own "stopped" toast.
                IsActive = false;
                StopWaves(triggerPlayerRagdollMercy: true);
                return;
            }

            SendToast($"Wave {_wave} Cleared!", $"Next wave in {BreakSeconds:0} seconds...", NotificationType.Success, 2.5f);
            _nextWaveTime = Time.time + BreakSeconds;
        }

        private static void SpawnNextWave()
        {
            _wave++;
            _waveEnemies.Clear();

            // Wave n brings n + 1 beasts, never past MaxActiveBeasts. Example: wave 5 with 8
            // allowed and 3 beasts already standing spawns 5 instead of 6.
            int room = ModPreferences.MaxActiveBeasts.Value - GangBeastBrain.ActiveBeasts.Count;
            int count = Mathf.Min(_wave + 1, room);
            for (int i = 0; i < count; i++)
            {
                // Bigger beasts come later: from wave 3 every other one is a BigBrute, and from
                // wave 5 the first is a BossTitan.
                BeastArchetype archetype = _wave >= 5 && i == 0 ? BeastArchetype.BossTitan
                    : (_wave >= 3 && i % 2 == 1 ? BeastArchetype.BigBrute : BeastArchetype.Normal);
                // Spread evenly around the player, 3.2 m out. Example: 3 beasts stand at 0°,
                // 120° and 240°.
                GangBeastBrain beast = GangBeastBuilder.SpawnInFrontOfPlayer(
                    archetypeOverride: archetype,
                    colorOverride: BeastColorChoice.Red,
                    costumeOverride: BeastCostumeChoice.Random,
                    teamOverride: BeastTeamMode.GangBeastsBrawl,
                    distanceAhead: 3.2f,
                    angleOffsetDeg: i * 360f / count,
                    explicitGangId: 0,
                    isWaveEnemy: true);
                if (beast != null) _waveEnemies.Add(beast);
            }

            // A wave that spawned no one does not count: it is neither announced nor cleared, and
            // the same wave is tried again after the break. Example: with 2 allowed and 2 standing,
            // wave 1 waits 4 s at a time until one of them is gone.
            if (_waveEnemies.Count == 0)
            {
                _wave--;
                _nextWaveTime = Time.time + BreakSeconds;
                return;
            }

            SendToast(_endless ? $"Wave {_wave}" : $"Wave {_wave} of {FiveWaveRunLength}",
                $"{_waveEnemies.Count} Gang Beasts incoming!", NotificationType.Warning, 2.5f);
        }
    }
}
