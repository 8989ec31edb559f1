/*
 * Lets a player act on a hired troll. Pressing use either hands over a held tool that his current
 * job accepts or, subject to a cooldown, turns him toward the player, plays a trigger animation,
 * has him speak a line and spawns the vfx_love prefab above him. Setup must run first to store the
 * ward and kind and to cache the Character, animation and AI components. Until it runs, the ward
 * is null and only the greeting path runs, using default names. The ward handles the tool checks
 * and the handoff. The hover text repeats the same checks, so the prompt matches what pressing use
 * will do.
 */
using UnityEngine;

namespace BlueCollarTrolls
{
    // Interacting with a hired troll greets him (he turns, animates and says a
    // line), or hands him the tool in your hand if his job takes it.
    public class TrollWorkerInteract : MonoBehaviour, Interactable, Hoverable
    {
        private const float CooldownSeconds = 1.2f;

        private Trolward m_ward;
        private TrolwardKind m_kind;
        private Character m_character;
        private ZSyncAnimation m_zanim;
        private MonsterAI m_ai;
        /// <summary>
        /// Starts at 0, so greetings are refused only during the first 1.2 seconds of game time.
        /// </summary>
        private float m_lastInteractTime;

        public void Setup(Trolward ward, TrolwardKind kind)
        {
            m_ward = ward;
            m_kind = kind;
            m_character = GetComponent<Character>();
            // Falls back to a child ZSyncAnimation when there is no Character. TriggerFunAnimation
            // retries the Character lookup later if this is still null.
            m_zanim = m_character != null ? m_character.GetZAnim() : GetComponentInChildren<ZSyncAnimation>();
            m_ai = GetComponent<MonsterAI>();
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            if (hold)
            {
                // Held presses are ignored and reported as unhandled.
                return false;
            }

            Player player = human as Player;

            // Holding a tool his job takes hands it over.
            if (player != null && m_ward != null)
            {
                ItemDrop.ItemData carried = player.GetCurrentWeapon();
                // The handoff is tested before the cooldown, so giving a tool is never throttled
                // and does not start the greeting cooldown. True is returned even if the handoff
                // itself fails.
                if (carried != null && m_ward.IsAcceptedToolForCurrentJob(carried))
                {
                    m_ward.TryEquipToolFromPlayer(player, carried);
                    return true;
                }
            }
            if (Time.time < m_lastInteractTime + CooldownSeconds)
            {
                // Within the cooldown the press is swallowed without resetting the timer. After a
                // greeting at 10.0, a press at 10.9 does nothing because it is before 11.2, and a
                // press at 11.2 greets again.
                return true;
            }
            m_lastInteractTime = Time.time;

            // face whoever's talking to him for the grunt
            if (human != null)
            {
                Vector3 toPlayer = human.transform.position - transform.position;
                // Zeroing the height keeps the turn horizontal. The 0.01 squared threshold (0.1
                // units) skips normalizing a near-zero vector when the player stands right on top
                // of him.
                toPlayer.y = 0f;
                if (toPlayer.sqrMagnitude > 0.01f && m_character != null)
                {
                    m_character.SetLookDir(toPlayer.normalized, 0.8f);
                }
            }

            TriggerFunAnimation();
            // The spoken name falls back to "Troll" when no ward is set.
            TrollLines.Speak(gameObject, m_kind, m_ai, m_ward != null ? m_ward.WorkerName : "Troll");
            SpawnLoveVfx();

            return true;
        }

        // Using an item on him hands it over if his job takes it.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null || m_ward == null || item == null || !m_ward.IsAcceptedToolForCurrentJob(item))
            {
                return false;
            }

            // Unlike Interact, this passes the handoff result back to the caller.
            return m_ward.TryEquipToolFromPlayer(player, item);
        }

        public string GetHoverName()
        {
            return m_ward != null ? m_ward.WorkerName : "Hired Troll";
        }

        public string GetHoverText()
        {
            Player localPlayer = Player.m_localPlayer;
            ItemDrop.ItemData held = localPlayer != null ? localPlayer.GetCurrentWeapon() : null;
            // The checks run in priority order: an accepted held tool first, then a missing
            // required tool, then the plain greeting.
            if (m_ward != null && held != null && m_ward.IsAcceptedToolForCurrentJob(held))
            {
                return "[<color=yellow><b>$KEY_Use</b></color>] Give him this " + (m_kind == TrolwardKind.Lumber ? "axe" : "tool");
            }

            // Still without his tool: the hover says how to hand it over.
            if (m_ward != null && m_ward.RequiredToolName != null && !m_ward.HasTool)
            {
                return "[<color=yellow><b>$KEY_Use</b></color>] Greet Troll\n"
                    + "<color=#ffdd88>Hold " + m_ward.RequiredToolName + " and press E to hand it over.</color>";
            }

            return "[<color=yellow><b>$KEY_Use</b></color>] Greet Troll";
        }

        public float GetHoverOffset()
        {
            return 1.5f;
        }

        private void TriggerFunAnimation()
        {
            if (m_zanim == null && m_character != null)
            {
                m_zanim = m_character.GetZAnim();
            }
            if (m_zanim == null)
            {
                return;
            }

            // About 65% of greetings try attack and 35% try stagger. If the controller lacks the
            // chosen trigger, it falls back to attack, and if it has neither, nothing plays.
            string trigger = Random.value < 0.65f ? "attack" : "stagger";
            if (m_zanim.HasParameter(trigger, AnimatorControllerParameterType.Trigger))
            {
                m_zanim.SetTrigger(trigger);
            }
            else if (m_zanim.HasParameter("attack", AnimatorControllerParameterType.Trigger))
            {
                m_zanim.SetTrigger("attack");
            }
        }

        private void SpawnLoveVfx()
        {
            try
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab("vfx_love");
                if (prefab != null)
                {
                    float scale = BlueCollarTrollsPlugin.TrollScale.Value;
                    // The height scales with the configured troll size: at scale 1.5 the effect
                    // appears 4.2 units above his position.
                    Vector3 pos = transform.position + Vector3.up * (2.8f * scale);
                    Instantiate(prefab, pos, Quaternion.identity);
                }
            }
            catch
            {
                // VFX is cosmetic
            }
        }
    }
}
