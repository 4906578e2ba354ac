using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.World.Simulation;

namespace TopDownActionRPG.Settlement
{
    // Inserts the settlement turn owner into the embedded expedition demonstration without forking its
    // authored map, navigation, fortification or actor visuals. The bridge runs after the old brains
    // have awakened, enslaves them before their first decision, and immediately pauses the game through
    // the project's existing simulation gate.
    public sealed class LegacyExpeditionTurnBridge : MonoBehaviour
    {
        TeamCombatDirector2D director; SimpleMeleeBrain2D[] originals;
        readonly Dictionary<string, SimpleMeleeBrain2D> bindings = new Dictionary<string, SimpleMeleeBrain2D>();
        SettlementMeleeController2D battle;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Removing before adding keeps a repeated Install from registering the handler twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
            // The active scene loaded before this handler was attached, so it is checked directly
            // once.
            SceneLoaded(UnityEngine.SceneManagement.SceneManager.GetActiveScene(), UnityEngine.SceneManagement.LoadSceneMode.Single);
        }
        static void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            if (mode != UnityEngine.SceneManagement.LoadSceneMode.Single || scene.name != "TeamCombatSandbox") return;
            // Only host the bridge when the sandbox is the active scene and no bridge exists yet.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != scene.name ||
                FindAnyObjectByType<LegacyExpeditionTurnBridge>() != null) return;
            new GameObject("Expedition turn integration").AddComponent<LegacyExpeditionTurnBridge>();
        }
        System.Collections.IEnumerator Start()
        {
            director = FindAnyObjectByType<TeamCombatDirector2D>(); originals = FindObjectsByType<SimpleMeleeBrain2D>();
            if (director == null || originals.Length == 0) { Destroy(gameObject); yield break; }
            // Pausing before the first yield stops the old brains from acting while the controller
            // gets ready.
            director.TurnControlled = true; GameTime.Pause(this);
            // A demonstration objective is not inferred from admitting the settlement force. Disable
            // it so the embedded arena cannot silently satisfy campaign progression.
            foreach (var tutorial in FindObjectsByType<ExpeditionCombatTutorial2D>()) tutorial.enabled = false;
            var overlay = FindAnyObjectByType<TeamCombatSandboxOverlay>();
            // The sandbox overlay is not used while the turn owner runs the battle.
            if (overlay != null) overlay.enabled = false;
            // The judgement architecture owns arrival, weapon facing and squad judgement. Disable the foreign
            // controller rather than injecting a prebaked movement destination into it.
            foreach (var brain in originals) { brain.enabled = false; brain.GetComponent<UnitMotor2D>()?.Stop(); if (brain.TryGetComponent<UnitMotor2D>(out var actor)) actor.enabled = false; if (brain.TryGetComponent<AttackRunner2D>(out var runner)) runner.enabled = false; foreach (var renderer in brain.GetComponentsInChildren<Renderer>()) renderer.enabled = false; foreach (var collider in brain.GetComponentsInChildren<Collider2D>()) collider.enabled = false; }
            foreach (var command in FindObjectsByType<CombatSquadCommandController2D>()) command.enabled = false;
            battle = gameObject.AddComponent<SettlementMeleeController2D>();
            while (!battle.IsReady) yield return null;
            // When the controller already holds an active battle whose result it reports outward
            // and has turns, the encounter is treated as reattached: no new encounter starts, but
            // Resolved is still subscribed.
            var participants = new List<SettlementMeleeParticipant>(); bool reattached = battle.State.active && battle.State.externalResultOwner && battle.State.turns != null; int sceneEnemyCount = 0;
            // Sorting by faction, then y, then x makes generated scene ids and the spear rotation
            // the same on every run.
            foreach (var brain in originals.OrderBy(u => u.Defense.Faction).ThenBy(u => u.transform.position.y).ThenBy(u => u.transform.position.x)) {
                int team = brain.Defense.Faction == CombatFaction.Player ? 0 : 1;
                var unit = brain.GetComponent<CampaignBattleUnit2D>(); string id = unit != null ? unit.UnitId : $"scene_{team}_{participants.Count}";
                // Enemies without a campaign unit get a spear on every third one counted, so the
                // 3rd, 6th, and so on.
                CampaignUnitState visual = unit != null ? CampaignSession.State.FindUnit(id) : SettlementMeleeController2D.DiagnosticVisual(id, team == 1 && sceneEnemyCount++ % 3 == 2 ? RigidWeaponStyle.Spear : RigidWeaponStyle.SwordShield);
                var health = brain.GetComponent<Health2D>();
                var motor = brain.GetComponent<UnitMotor2D>();
                var runner = brain.GetComponent<AttackRunner2D>();
                participants.Add(new SettlementMeleeParticipant { id = id, unitId = unit != null ? id : "", visual = unit != null ? null : visual, team = team,
                    style = CampaignEquipmentService.HasRequiredEquipment(visual, "equipment_spear_basic") ? RigidWeaponStyle.Spear : CampaignEquipmentService.HasShield(visual) ? RigidWeaponStyle.SwordShield : RigidWeaponStyle.TwoHandSword,
                    maximumHealth = health.Maximum, speed = motor.MaximumSpeed,
                    damage = Mathf.Max(1f, runner?.BaseDamage(0) ?? 15f), order = SettlementMeleeOrder.Engage,
                    armorMultiplier = unit != null ? CampaignEquipmentService.ResolveDamageTakenMultiplier(visual) : 1f,
                    combat = new RigidMeleeSnapshot { health = health.Normalized, position = brain.transform.position, facing = team == 0 ? 1 : -1, aim = team == 0 ? Vector2.right : Vector2.left, committedAim = team == 0 ? Vector2.right : Vector2.left, shieldEquipped = CampaignEquipmentService.HasShield(visual), deathAge = -1f } });
                // A duplicate id replaces the earlier binding, so only the last brain with that id
                // receives the result.
                bindings[id] = brain;
            }
            // The pause is held through setup and released only after the encounter is handed
            // over.
            battle.Resolved += Resolved; if (!reattached) battle.BeginSceneEncounter(participants, CampaignSession.State.pendingExpedition?.expeditionId ?? "scene_turn_practice"); GameTime.Release(this);
        }
        void Resolved(bool victory)
        {
            // Health only ever drops here, never heals. Example: snapshot health 0.4 with Maximum
            // 50 gives wanted 20; Current 35 takes 15 damage, while Current 18 is left unchanged.
            foreach (var a in battle.State.participants) if (bindings.TryGetValue(a.id, out var original) && original != null) { var health = original.GetComponent<Health2D>(); float wanted = a.combat.health * health.Maximum; if (health.Current > wanted) health.ApplyDamage(health.Current - wanted); }
            director.RefreshTurnOutcome(originals, victory ? TeamBattleOutcome.AlliesWon : TeamBattleOutcome.EnemiesWon);
        }
        /// <summary>
        /// Releasing here also covers a bridge that is destroyed while still waiting for the
        /// controller.
        /// </summary>
        void OnDestroy() { GameTime.Release(this); if (battle != null) battle.Resolved -= Resolved; }
    }
}
