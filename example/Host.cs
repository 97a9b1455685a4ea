/*
 * Runs the mod through a scripted game session driven by text commands. The constructor clears the
 * previous session, builds a player rig and a floor, loads the mod's assembly with its Harmony
 * patches and raises level-loaded. Run then sends each line to Execute, which turns it into menu
 * presses, setting changes, frame steps, button input, contacts, grabs, attacks or NPC spawns.
 * After every line and every frame, Track adds any newly active beast to a list that only grows,
 * so beast numbers stay stable. Player parts are reached through the static Player fields that
 * BuildPlayer fills, and NPCs through _npcs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using Stubs;
using UnityEngine;

namespace GangBeastsAI.Example
{
    /// <summary>
    /// Plays the game's part for the mod: builds the player's rig at the origin facing +z, loads the mod
    /// as the mod loader does, raises level-loaded, then turns each command line into the host event it
    /// names (see README). Beasts are numbered from 1 in spawn order.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Every Frames step advances engine time by this amount, so n frames cover n/90 seconds;
        /// for example, 9 frames cover 0.1 s and 90 frames cover one second.
        /// </summary>
        public const float FrameSeconds = 1f / 90f;

        // One Harmony instance per process: a new host removes the last host's patches first, so the
        // postfix never runs twice.
        private static Harmony _harmony;

        /// <summary>
        /// Only ever appended to, by Track. A destroyed beast keeps its slot and then compares
        /// equal to null, so later beasts keep their numbers and Status reports the empty slot as
        /// gone.
        /// </summary>
        private readonly List<GangBeastBrain> _beasts = new List<GangBeastBrain>();
        /// <summary>
        /// Body colliders of the spawned NPCs in creation order; "npc1" in a contact command is
        /// index 0.
        /// </summary>
        private readonly List<Collider> _npcs = new List<Collider>();
        /// <summary>
        /// Root of the player's rig. The "player" command moves it, and Contact uses it to tell
        /// player parts from everything else.
        /// </summary>
        private GameObject _rig;
        private Collider _floor;
        /// <summary>
        /// The mod's own menu page, found once LoadMod has initialized the mod; FindElement
        /// resolves every menu path under it.
        /// </summary>
        private Page _modPage;

        public Host(string workDir, bool ragdollPlayer = false)
        {
            // A new game: the last host's level goes away first, so the last mod lets go of it.
            Hooking.RaiseLevelUnloaded();
            // Reset destroys the previous session's scene objects and empties the engine's mod
            // list, so the previous mod stops getting OnUpdate.
            Engine.Reset();
            Hooking.Reset();
            // A fresh root page means LoadMod's link lookup can only find the page that this mod
            // adds.
            Page.Root = new Page("Root");
            // The preferences are read before LoadMod, so they are in place when the mod
            // initializes.
            MelonPreferences.Load(Path.Combine(workDir, "UserData", "MelonPreferences.cfg"));
            // The loader loads every mod in its folder; the RagdollPlayer stand-in only when asked.
            if (ragdollPlayer) Assembly.Load(new AssemblyName("RagdollPlayer"));

            // The rig is built before the mod loads, so the static Player fields are already set
            // when the mod initializes and when level-loaded fires.
            BuildPlayer();
            var floor = new GameObject("floor");
            var box = floor.AddComponent<BoxCollider>();
            // A 100 × 0.1 × 100 box at the origin. Only contact commands reach it, through _floor.
            box.size = new Vector3(100f, 0.1f, 100f);
            _floor = box;

            LoadMod(typeof(GangBeastsMod).Assembly);
            // Raised last, after the patches are applied and the mod has initialized.
            Hooking.RaiseLevelLoaded(new LevelInfo("Example Arena"));
        }

        /// <summary>
        /// Numbers start at 1. A number past the list throws, and Run prints that as an error line.
        /// A destroyed beast gives a value that compares equal to null.
        /// </summary>
        public GangBeastBrain Beast(int number) => _beasts[number - 1];

        /// <summary>
        /// Parents the new object without keeping its world pose, then sets localPos in the
        /// parent's space. For example, Head at (0, 1.6, 0) under a rig at the origin sits 1.6 up.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPos;
            return go;
        }

        private void BuildPlayer()
        {
            _rig = new GameObject("RigManager");
            var rig = _rig.AddComponent<RigManager>();
            _rig.AddComponent<Health>();
            var phys = Child(_rig, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
            rig.physicsRig = phys;

            // Pelvis at 1, knee at 0.5, head at 1.6 and feet at 0, all along the rig's vertical
            // axis. These heights are what "player x y z" measures from, through the head.
            var pelvis = Child(phys.gameObject, "Pelvis", new Vector3(0f, 1f, 0f));
            phys.torso.rbPelvis = pelvis.AddComponent<Rigidbody>();
            pelvis.AddComponent<CapsuleCollider>();
            phys.m_pelvis = pelvis.transform;
            var head = Child(phys.gameObject, "Head", new Vector3(0f, 1.6f, 0f));
            head.AddComponent<Rigidbody>();
            head.AddComponent<SphereCollider>();
            phys.m_head = head.transform;
            phys.knee = Child(phys.gameObject, "Knee", new Vector3(0f, 0.5f, 0f));
            phys.feet = Child(phys.gameObject, "Feet", Vector3.zero);

            // The hands sit under PhysicsRig, so Contact's IsChildOf test treats them as player
            // parts.
            Player.LeftHand = MakeHand(phys.gameObject, "LeftHand", -0.25f);
            Player.RightHand = MakeHand(phys.gameObject, "RightHand", 0.25f);
            Player.LeftController = Child(_rig, "LeftController", Vector3.zero).AddComponent<BaseController>();
            Player.RightController = Child(_rig, "RightController", Vector3.zero).AddComponent<BaseController>();
            Player.UIRig = Child(_rig, "UIRig", Vector3.zero).AddComponent<UIRig>();
            Player.RigManager = rig;
            Player.PhysicsRig = phys;
            Player.Head = head.transform;
        }

        /// <summary>
        /// Each hand gets its own Rigidbody, so "release" can set its velocity and Contact finds it
        /// as attachedRigidbody. The hands sit 0.25 to either side, 1.2 up and 0.3 forward.
        /// </summary>
        private static Hand MakeHand(GameObject parent, string name, float x)
        {
            var go = Child(parent, name, new Vector3(x, 1.2f, 0.3f));
            go.AddComponent<Rigidbody>();
            go.AddComponent<SphereCollider>();
            return go.AddComponent<Hand>();
        }

        // As the loader does: the assembly's MelonInfo names the mod type; its Harmony patches are applied
        // before the mod initializes.
        private void LoadMod(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            // The type named by the assembly's MelonInfo is built through its parameterless
            // constructor.
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _harmony?.UnpatchAll(_harmony.Id);
            _harmony = new Harmony(info.Name);
            // Patches are applied before OnInitializeMelon, so they are already active during the
            // mod's initialization.
            _harmony.PatchAll(asm);
            mod.OnInitializeMelon();
            Engine.Mods.Add(mod);
            // First throws if the mod adds no root link named after its MelonInfo name, and the
            // constructor then fails.
            _modPage = Page.Root.Elements.OfType<PageLinkElement>().First(l => l.ElementName == info.Name).LinkedPage;
        }

        /// <summary>Runs one command line; a line that cannot be understood prints a short error.</summary>
        public void Run(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped and do not run
            // Track.
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            try { Execute(line.Trim(), w); }
            catch (Exception ex) { Console.WriteLine($"error: {line.Trim()}: {ex.Message}"); }
            // Track runs even when the command failed, so beasts spawned before an exception still
            // get numbers.
            Track();
        }

        private void Execute(string line, string[] w)
        {
            switch (w[0])
            {
                // Substring(5) drops "menu " from the trimmed line, so element names that contain
                // spaces keep them.
                case "menu":
                    ((FunctionElement)FindElement(line.Substring(5).Trim())).Press();
                    break;
                case "set":
                    // Every word between "set" and the last word becomes the path, joined with
                    // single spaces. For example, "set Spawn Count 3" sets the element "Spawn
                    // Count" to 3.
                    SetElement(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[w.Length - 1]);
                    break;
                case "frames":
                    Frames(int.Parse(w[1]));
                    break;
                case "player":
                    // Shifts the whole rig so the head lands on the point. With the head at (0,
                    // 1.6, 0), "player 0 1.6 2" moves the rig by (0, 0, 2).
                    _rig.transform.position += new Vector3(F(w[1]), F(w[2]), F(w[3])) - Player.Head.position;
                    break;
                case "press":
                    // "press stick" clicks the right thumbstick; any other word presses the left A
                    // button.
                    if (w[1] == "stick") { Press(Player.RightController, stick: true); break; }
                    Press(Player.LeftController, stick: false);
                    // The second press of "press a a" comes 0.1 s later.
                    if (w.Length > 2) { Frames(9); Press(Player.LeftController, stick: false); }
                    break;
                case "contact":
                    // Form: contact <beast> <part> <other> <speed> [stay <frames>]. The stay count
                    // is used only when both of its words are present.
                    Contact(PartCollider(w[1], w[2]), OtherCollider(w[3]), F(w[4]), w.Length > 6 && w[5] == "stay" ? int.Parse(w[6]) : 0);
                    break;
                case "grab":
                    // The hand is attached to the grip node found under the named part, searched
                    // by BeastGrips.GripObjectName.
                    HandOf(w[1]).m_CurrentAttachedGO = FindNode(Part(w[2], w[3]), BeastGrips.GripObjectName).gameObject;
                    break;
                case "release":
                    var hand = HandOf(w[1]);
                    // The throw velocity is used only when all three components are given;
                    // otherwise the hand lets go at rest.
                    hand.GetComponent<Rigidbody>().velocity = w.Length > 4 ? new Vector3(F(w[2]), F(w[3]), F(w[4])) : Vector3.zero;
                    hand.m_CurrentAttachedGO = null;
                    break;
                case "attack":
                    var part = Part(w[1], w[2]);
                    // The attack points from the player's head toward the part, as though the
                    // player struck it. The attack type name is matched without regard to case.
                    part.GetComponent<ImpactProperties>().ReceiveAttack(new Attack
                    {
                        damage = F(w[3]),
                        attackType = Enum.Parse<AttackType>(w[4], true),
                        origin = part.position,
                        direction = (part.position - Player.Head.position).normalized,
                        collider = part.GetComponent<Collider>()
                    });
                    break;
                case "npc":
                    AddNpc(F(w[1]), F(w[2]));
                    break;
                case "unload":
                    Hooking.RaiseLevelUnloaded();
                    break;
                case "load":
                    Hooking.RaiseLevelLoaded(new LevelInfo("Example Arena"));
                    break;
                case "status":
                    Status();
                    break;
                default:
                    throw new FormatException("unknown command");
            }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same way whatever the machine's locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private void Frames(int n)
        {
            // Track runs after each frame, so beasts that appear mid-run are numbered in the order
            // they appeared.
            for (int i = 0; i < n; i++) { Engine.Step(FrameSeconds); Track(); }
        }

        private void Track()
        {
            // Beasts that first appear in the same frame are numbered in ActiveBeasts order.
            foreach (var b in GangBeastBrain.ActiveBeasts) if (!_beasts.Contains(b)) _beasts.Add(b);
        }

        // A button is down for one frame.
        private void Press(BaseController c, bool stick)
        {
            // Both flags are cleared after exactly one frame, so the mod sees the button down on
            // one frame only.
            if (stick) c.thumbStickDown = true; else c.aButtonDown = true;
            Frames(1);
            c.aButtonDown = c.thumbStickDown = false;
        }

        // Top-level elements by name alone, else "<Page>/<Element>" (element names may hold a slash).
        private Element FindElement(string path)
        {
            // The whole path is first tried as a top-level name, so a name that contains a slash
            // is still found. Otherwise the path is split at the first slash, as in "Gangs/Count".
            var top = _modPage.Elements.FirstOrDefault(e => e.ElementName == path);
            if (top != null) return top;
            int slash = path.IndexOf('/');
            var page = slash > 0 ? _modPage.Elements.OfType<PageLinkElement>().FirstOrDefault(l => l.ElementName == path.Substring(0, slash)) : null;
            // Throws when either the page link or the element on that page is not found.
            return page?.LinkedPage.Elements.FirstOrDefault(e => e.ElementName == path.Substring(slash + 1))
                ?? throw new ArgumentException($"no menu element '{path}'");
        }

        private void SetElement(string path, string value)
        {
            // The value is parsed according to the element's type. An enum name is parsed against
            // the type of the element's current value, ignoring case.
            switch (FindElement(path))
            {
                case IntElement i: i.SetValue(int.Parse(value)); break;
                case FloatElement f: f.SetValue(F(value)); break;
                case BoolElement b: b.SetValue(bool.Parse(value)); break;
                case EnumElement e: e.SetValue((Enum)Enum.Parse(e.Value.GetType(), value, true)); break;
                default: throw new ArgumentException($"'{path}' takes no value");
            }
        }

        /// <summary>
        /// Depth-first in child order, returning the first node with the name, or null when none
        /// matches.
        /// </summary>
        private static Transform FindNode(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindNode(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        // A part by its node name or a short alias: "head" for actor_head_collider, "leftFoot" for
        // actor_leftFoot_helper.
        private Transform Part(string beast, string name)
        {
            var b = Beast(int.Parse(beast));
            if (b == null) throw new ArgumentException($"beast {beast} is gone");
            // The exact node name is tried first, then actor_<name>_collider, then
            // actor_<name>_helper.
            return FindNode(b.RootTransform, name) ?? FindNode(b.RootTransform, $"actor_{name}_collider")
                ?? FindNode(b.RootTransform, $"actor_{name}_helper") ?? throw new ArgumentException($"no part '{name}'");
        }

        private Collider PartCollider(string beast, string name) => Part(beast, name).GetComponent<Collider>();

        private static Hand HandOf(string side) => side == "left" ? Player.LeftHand : side == "right" ? Player.RightHand : throw new ArgumentException("left or right");

        private Collider OtherCollider(string other)
        {
            switch (other)
            {
                case "player-head": return Player.Head.GetComponent<Collider>();
                case "player-left": return Player.LeftHand.GetComponent<Collider>();
                case "player-right": return Player.RightHand.GetComponent<Collider>();
                case "floor": return _floor;
            }
            // "npc2" gives the second NPC. Anything else not matched above must be
            // "<beast>:<part>", such as "2:head".
            if (other.StartsWith("npc")) return _npcs[int.Parse(other.Substring(3)) - 1];
            string[] bp = other.Split(':');
            return PartCollider(bp[0], bp[1]);
        }

        // The other side comes at the touched part along the line between them (the floor from below), at
        // that speed; a player part is given that velocity, as the player's own motion.
        private void Contact(Collider touched, Collider other, float speed, int stayFrames)
        {
            // The normal points from the other collider toward the touched one. When the two sit
            // at the same point, normalized is zero, its sqrMagnitude of 0 is under 0.5, and the
            // normal falls back to straight up.
            Vector3 normal = other == _floor ? Vector3.up : (touched.transform.position - other.transform.position).normalized;
            if (normal.sqrMagnitude < 0.5f) normal = Vector3.up;
            // Only player parts are given the velocity. Beast parts, NPCs and the floor keep
            // theirs, and the speed reaches them only through the contact report.
            if (other.transform.IsChildOf(_rig.transform)) other.attachedRigidbody.velocity = normal * speed;
            Engine.Contact(touched, other, normal * speed, touched.transform.position, normal, stay: false);
            // One stay report follows each extra frame. The loop stops early once either collider
            // has been destroyed.
            for (int i = 0; i < stayFrames; i++)
            {
                Frames(1);
                if (touched == null || other == null) break;
                Engine.Contact(touched, other, normal * speed, touched.transform.position, normal, stay: true);
            }
        }

        private void AddNpc(float x, float z)
        {
            // Names run npc1, npc2 and so on, matching the index that OtherCollider uses. The body
            // sits 1 up from the chosen ground point.
            var npc = new GameObject("npc" + (_npcs.Count + 1));
            npc.transform.position = new Vector3(x, 0f, z);
            var body = Child(npc, "body", new Vector3(0f, 1f, 0f));
            body.AddComponent<Rigidbody>();
            var col = body.AddComponent<CapsuleCollider>();
            body.AddComponent<ImpactProperties>();
            // The PuppetMaster is set alive with the body as its target root, and the AIBrain is
            // linked to it.
            var pm = npc.AddComponent<PuppetMaster>();
            pm.state = PuppetMaster.State.Alive;
            pm.targetRoot = body.transform;
            npc.AddComponent<AIBrain>().puppetMaster = pm;
            _npcs.Add(col);
        }

        // Only what the mod's public members show.
        private void Status()
        {
            for (int i = 0; i < _beasts.Count; i++)
            {
                var b = _beasts[i];
                // A slot whose beast was destroyed compares equal to null and prints as gone, so
                // later numbers are unchanged.
                if (b == null) { Console.WriteLine($"beast {i + 1}: gone"); continue; }
                Console.WriteLine($"beast {i + 1}: {b.Archetype} gang {b.GangId} {b.State}" +
                    (b.IsRocked ? " rocked" : "") + (b.IsTargetingPlayer ? " targeting-player" : "") + (b.IsDefeatedInWaves ? " defeated" : ""));
            }
            Console.WriteLine($"waves {(WavesMinigame.IsActive ? "active" : "off")}, player {(RagdollPlayerBridge.IsPlayerRagdolled(Player.PhysicsRig) ? "ragdolled" : "standing")}");
        }
    }
}
