/*
 * Builds physics-driven beasts at runtime. SpawnInFrontOfPlayer turns the player's view into a
 * spawn pose that faces back toward the player, then calls SpawnBeast. SpawnBeast checks the
 * roster cap and skeleton, resolves archetype, colour, costume and gang from the overrides or the
 * preferences, and rebuilds the skeleton's transforms. It gives each part named in _specs a
 * rigidbody and collider in one pass, then joints, Marrow components, sensors and grips in a
 * second pass. It adds collision ignores, skinned meshes, costume pieces, hidden KO stars and
 * audio, and hands everything to the brain through BindBeast. The physic materials are created
 * once and shared in static fields across all beasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using BoneLib.BoneMenu;
using BoneLib;
using Il2CppSLZ.Marrow.Data;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using System.Runtime.InteropServices;

namespace GangBeastsAI;

public static partial class GangBeastBuilder
{
    /// <summary>
    /// Converts the spec table's mass units into Unity kilograms: a 10-unit part weighs 4.8 kg
    /// before the archetype's massScale is applied.
    /// </summary>
    private const float BaseMassToBonelabRatio = 0.48f;

    /// <summary>
    /// Goes up once for each beast that passes the roster and skeleton checks, giving root objects
    /// unique names and log numbers. Nothing here resets it.
    /// </summary>
    private static int _spawnCounter = 0;

    /// <summary>
    /// Shared by the colliders of every beast and created on demand by EnsurePhysicMaterials, which
    /// rebuilds them when their native objects are gone.
    /// </summary>
    private static PhysicMaterial _bodyPhysMat;
    private static PhysicMaterial _ballPhysMat;

    /// <summary>
    /// distanceAhead is in metres along the flattened view direction, angleOffsetDeg turns that
    /// direction about world up, and the other arguments pass straight through to SpawnBeast.
    /// Returns null while no head transform can be found.
    /// </summary>
    public static GangBeastBrain SpawnInFrontOfPlayer(BeastArchetype? archetypeOverride = null, BeastColorChoice? colorOverride = null, BeastCostumeChoice? costumeOverride = null, BeastTeamMode? teamOverride = null, float distanceAhead = 2.4f, float angleOffsetDeg = 0f, int explicitGangId = -99, bool isWaveEnemy = false)
    {
        var physicsRig = BoneLib.Player.PhysicsRig;
        // Prefers BoneLib's head and falls back to the physics rig's own head reference, so both
        // must be missing before the spawn is refused.
        var headT = BoneLib.Player.Head != null ? BoneLib.Player.Head : (physicsRig != null ? physicsRig.m_head : null);
        if (headT == null) {
            MelonLogger.Warning("[GangBeastsAI] Cannot spawn Gang Beast: Player Rig not ready yet!");
            return null;
        }

        // Keeps only the horizontal part of the gaze. Looking almost straight up or down leaves a
        // vector shorter than 0.1 m (squared length 0.01), so world forward is used instead.
        Vector3 playerForward = Vector3.ProjectOnPlane(headT.forward, Vector3.up);
        if (playerForward.sqrMagnitude < 0.01f) playerForward = Vector3.forward;
        playerForward.Normalize();

        // Example: an offset of 90 degrees turns a forward of (0, 0, 1) into (1, 0, 0), the
        // player's right.
        Vector3 preferredDir = Quaternion.Euler(0, angleOffsetDeg, 0) * playerForward;
        // Estimates the player's feet: 0.45 m below the pelvis body when the rig has one,
        // otherwise 1.5 m below the head.
        Vector3 feetOrigin = physicsRig != null && physicsRig.torso != null && physicsRig.torso.rbPelvis != null
            ? physicsRig.torso.rbPelvis.position - (Vector3.up * 0.45f)
            : headT.position - (Vector3.up * 1.5f);

        // May swing the direction sideways or behind the player when walls or missing floor rule
        // out the preferred one, so the later steps use usedDir and not preferredDir.
        ResolveSafeSpawnPosition(feetOrigin, preferredDir, distanceAhead, out Vector3 spawnPos, out Vector3 usedDir);

        // The beast faces back along the direction it was placed in, so it looks at the player.
        Vector3 toward = -usedDir;
        Quaternion spawnRot = Quaternion.LookRotation(toward, Vector3.up);

        return SpawnBeast(spawnPos, spawnRot, archetypeOverride, colorOverride, costumeOverride, teamOverride, explicitGangId, isWaveEnemy);
    }

    /// <summary>
    /// Builds one beast at the given pose from the pack's skeleton and returns its brain, or null
    /// when the roster is full or the pack has no skeleton. Null arguments fall back to the
    /// preferences; explicitGangId -99 means "no explicit gang".
    /// </summary>
    public static GangBeastBrain SpawnBeast(Vector3 position, Quaternion rotation, BeastArchetype? archetypeOverride, BeastColorChoice? colorOverride, BeastCostumeChoice? costumeOverride, BeastTeamMode? teamOverride, int explicitGangId, bool isWaveEnemy)
    {
        // The check runs before anything is built, so a full roster creates no objects. At a count
        // equal to the maximum the spawn is already refused, and a maximum of 0 refuses every
        // spawn.
        if (GangBeastBrain.ActiveBeasts.Count >= ModPreferences.MaxActiveBeasts.Value)
        {
            MelonLogger.Warning($"[GangBeastsAI] Spawn refused: {GangBeastBrain.ActiveBeasts.Count} beasts are active (max {ModPreferences.MaxActiveBeasts.Value}).");
            return null;
        }
        var nodes = GangBeastsAssets.SkeletonNodes;
        if (nodes.Count == 0)
        {
            MelonLogger.Warning("[GangBeastsAI] Spawn refused: the asset pack has no skeleton.");
            return null;
        }

        // Each setting takes its override when one is given and the matching preference when not.
        BeastArchetype archetype = archetypeOverride ?? ModPreferences.SpawnArchetype.Value;
        // RandomMix draws among the first three archetypes: Normal, Tiny and BigBrute.
        if (archetype == BeastArchetype.RandomMix) archetype = (BeastArchetype)UnityEngine.Random.Range(0, 3);
        BeastColorChoice colorChoice = colorOverride ?? ModPreferences.SpawnColor.Value;
        BeastCostumeChoice costume = costumeOverride ?? ModPreferences.SpawnCostume.Value;
        // 1..7 are ClassicJelly through FullTrucker; 0 is Random itself.
        if (costume == BeastCostumeChoice.Random) costume = (BeastCostumeChoice)UnityEngine.Random.Range(1, 8);
        // A team mode other than FreeForAll or BodyguardAlly gives gang 0.
        BeastTeamMode team = teamOverride ?? ModPreferences.TeamMode.Value;
        // Brawl puts everyone in gang 0, free-for-all in gang -1 (a rival to all), bodyguard in
        // gang 1, the player's side.
        int gangId = explicitGangId != -99 ? explicitGangId
            : team == BeastTeamMode.FreeForAll ? -1 : team == BeastTeamMode.BodyguardAlly ? 1 : 0;
        // Only an explicit gang forces the colour (0 red, 1 blue); -1 leaves the choice alone.
        Color color = GangBeastsAssets.ResolveBeastColor(colorChoice, explicitGangId != -99 ? explicitGangId : -1);

        // Size and mass per archetype. Mass grows slower than volume so the same joint springs
        // and torques can still carry the bigger bodies: a BigBrute is 1.35x as tall and 2x as
        // heavy, a hips part 10 x 0.48 x 2 = 9.6 kg instead of 4.8 kg.
        float scale, massScale;
        // Normal and any archetype not listed keep scale and mass at 1. A BossTitan is 2.2x as
        // tall and 4.5x as heavy, so its 10-unit hips weigh 21.6 kg.
        switch (archetype)
        {
            case BeastArchetype.Tiny: scale = 0.6f; massScale = 0.45f; break;
            case BeastArchetype.BigBrute: scale = 1.35f; massScale = 2.0f; break;
            case BeastArchetype.BossTitan: scale = 2.2f; massScale = 4.5f; break;
            default: scale = 1f; massScale = 1f; break;
        }

        // Incremented only after both refusal checks, so refused spawns use up no numbers.
        _spawnCounter++;
        var rootGo = new GameObject($"GangBeast_{_spawnCounter}");
        Transform root = rootGo.transform;
        // The pose and scale are set before any node is attached. Nodes are attached with
        // SetParent(..., false), so their stored local values are taken relative to this root.
        root.SetPositionAndRotation(position, rotation);
        // The colliders keep the spec's local sizes; the root's scale sizes the whole body, its
        // joints and its meshes together.
        root.localScale = Vector3.one * scale;

        // The skeleton's root node is the beast root itself; every other node hangs under its
        // parent node. The physics nodes are the root's direct children (pack layout).
        var nodeTs = new Transform[nodes.Count];
        // Each node's parent must come earlier in the list than the node itself, because
        // nodeTs[def.ParentIndex] has to be filled already. Any node with a negative parent index
        // maps onto the root.
        for (int i = 0; i < nodes.Count; i++)
        {
            var def = nodes[i];
            if (def.ParentIndex < 0) { nodeTs[i] = root; continue; }
            var nodeT = new GameObject(def.Name).transform;
            nodeT.SetParent(nodeTs[def.ParentIndex], false);
            nodeT.localPosition = def.LocalPosition;
            nodeT.localRotation = def.LocalRotation;
            nodeT.localScale = def.LocalScale;
            nodeTs[i] = nodeT;
        }

        // The brain and MarrowEntity sit on the root. The entity is handed to every limb grip, and
        // the brain is handed to every sensor before BindBeast runs.
        var brain = rootGo.AddComponent<GangBeastBrain>();
        var entity = rootGo.AddComponent<MarrowEntity>();
        // The materials must exist before the colliders below are assigned them.
        EnsurePhysicMaterials();
        // The same solver iteration counts are used for every part of this beast.
        GetSolverBudget(ModPreferences.PhysicsQuality.Value, out int solverIter, out int velIter);
        BeastGripCoverage coverage = ModPreferences.GripCoverage.Value;

        // Keyed by part name with ordinal comparison, so the joint pass and the ignore table look
        // parts up by their exact names.
        var partBodies = new Dictionary<string, Rigidbody>(StringComparer.Ordinal);
        var colMap = new Dictionary<string, Collider>(StringComparer.Ordinal);
        // The 20 parts in _specs fit within these capacities. The 16 in hostEntries matches the
        // number of parts with AddVRGrip set.
        var solidColliders = new List<Collider>(22);
        var marrowBodies = new List<MarrowBody>(22);
        var sensors = new List<GangBeastLimbSensor>(22);
        var hosts = new List<InteractableHost>(22);
        var impacts = new List<ImpactProperties>(22);
        var hostEntries = new List<(InteractableHost, Transform)>(16);

        // First pass: a body and a collider on every part, so the joints below always find their
        // connected body.
        foreach (var kv in _specs)
        {
            // Only the root's direct children are searched. A spec whose part is missing from the
            // skeleton is skipped without a warning, and any joint that would attach to it is
            // never made.
            Transform partT = FindChildByName(root, kv.Key);
            if (partT == null) continue;
            var spec = kv.Value;
            bool isBall = spec.Role == BeastLimbRole.LocomotionBall;

            var rb = partT.gameObject.AddComponent<Rigidbody>();
            // Example: the 10-unit hips of a Normal beast weigh 10 x 0.48 = 4.8 kg.
            rb.mass = spec.GbMass * BaseMassToBonelabRatio * massScale;
            // The same drags that SetThrownAirborneDrag restores after a throw.
            rb.drag = isBall ? 0.80f : 1.60f;
            // Higher counts make joint chains hold together better at a higher physics cost, and
            // the preset chooses the trade-off.
            rb.solverIterations = solverIter;
            rb.solverVelocityIterations = velIter;

            Collider col;
            // Kind 1 gives a sphere. Any other value gives a capsule, whose direction field picks
            // the axis (0 X, 1 Y, 2 Z).
            if (spec.ColliderKind == 1)
            {
                var sc = partT.gameObject.AddComponent<SphereCollider>();
                sc.center = spec.Center;
                sc.radius = spec.Radius;
                col = sc;
            }
            else
            {
                var cc = partT.gameObject.AddComponent<CapsuleCollider>();
                cc.center = spec.Center;
                cc.radius = spec.Radius;
                cc.height = spec.Height;
                cc.direction = spec.Direction;
                col = cc;
            }
            // The locomotion ball gets the grippy, low-bounce material, and every other part gets
            // the jelly body material.
            col.sharedMaterial = isBall ? _ballPhysMat : _bodyPhysMat;

            // The maps are filled here so that the second pass can find any parent body and
            // collider, whatever order the dictionary yields.
            partBodies[kv.Key] = rb;
            colMap[kv.Key] = col;
            solidColliders.Add(col);
        }

        // Second pass: joints, Marrow components, sensors and grips, for the parts that got a body
        // above.
        foreach (var kv in _specs)
        {
            if (!partBodies.TryGetValue(kv.Key, out var rb)) continue;
            var spec = kv.Value;
            var partGo = rb.gameObject;

            // A part without ConnectedTo (the hips) gets no joint and moves as the free root of
            // the ragdoll. A part whose named parent was not built gets no joint either.
            if (spec.ConnectedTo != null && partBodies.TryGetValue(spec.ConnectedTo, out var parentRb))
            {
                var cj = partGo.AddComponent<ConfigurableJoint>();
                cj.connectedBody = parentRb;
                // Parts stay pinned to their parent; only the spring helper slides along Y.
                cj.xMotion = ConfigurableJointMotion.Locked;
                cj.yMotion = spec.SpringYLinear ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Locked;
                cj.zMotion = ConfigurableJointMotion.Locked;
                // Parts with every axis Locked (crotch, stomach, foot helpers, spring helper) are
                // rigidly welded to their parent. The ball's Free axes let it spin without limit
                // about a locked anchor.
                cj.angularXMotion = spec.AxMot;
                cj.angularYMotion = spec.AyMot;
                cj.angularZMotion = spec.AzMot;
                // Unity takes these limits in degrees. A knee, for example, bends on X from -90 to
                // 0 with Y and Z locked, so it acts as a one-way hinge.
                cj.lowAngularXLimit = new SoftJointLimit { limit = spec.LowX };
                cj.highAngularXLimit = new SoftJointLimit { limit = spec.HighX };
                cj.angularYLimit = new SoftJointLimit { limit = spec.LimY };
                cj.angularZLimit = new SoftJointLimit { limit = spec.LimZ };
                // The passive spring pulls a limb back toward its rest pose; the AI's torques
                // work against it.
                var passive = new JointDrive { positionSpring = spec.PassiveSpring, positionDamper = spec.PassiveDamper, maximumForce = float.MaxValue };
                // The same drive goes on X and on YZ, so with Unity's default X-and-YZ drive mode
                // the limb springs back on every axis. Welded parts have a spring of 0, so no
                // drive acts on them.
                cj.angularXDrive = passive;
                cj.angularYZDrive = passive;
                if (spec.SpringYLinear)
                {
                    // The suspension between crotch and ball: up to 8 cm of travel on a linear Y
                    // spring. Example: 2500 N/m holds the Normal helper's own 4.8 kg (47 N) with
                    // 19 mm of sag.
                    cj.linearLimit = new SoftJointLimit { limit = 0.08f };
                    // Both the spring and the masses scale with massScale, so the sag is the same
                    // for every archetype: a BigBrute's 9.6 kg helper on 5000 N/m still sags about
                    // 19 mm.
                    cj.yDrive = new JointDrive { positionSpring = 2500f * massScale, positionDamper = 120f * massScale, maximumForce = float.MaxValue };
                }
            }

            // The MarrowBody's rigidbody is assigned directly to this part's body.
            var marrowBody = partGo.AddComponent<MarrowBody>();
            marrowBody._rigidbody = rb;
            // Every built part gets a host and impact properties, including parts that receive no
            // grip below.
            var host = partGo.AddComponent<InteractableHost>();
            var impact = partGo.AddComponent<ImpactProperties>();
            marrowBodies.Add(marrowBody);
            hosts.Add(host);
            impacts.Add(impact);

            var sensor = partGo.AddComponent<GangBeastLimbSensor>();
            // Feet, lower legs and the ball carry the body, so they count as lower support.
            bool lowerSupport = spec.Role == BeastLimbRole.LeftFoot || spec.Role == BeastLimbRole.RightFoot || spec.Role == BeastLimbRole.LocomotionBall
                || kv.Key == "actor_leftLeg_collider" || kv.Key == "actor_rightLeg_collider";
            // The collider comes from the first pass's map, so the sensor watches the same
            // collider that was added to this part.
            sensor.Setup(brain, spec.Role, spec.PartType, rb, colMap[kv.Key], host, spec.GroundCheck, lowerSupport);
            sensors.Add(sensor);

            // The grip preference can only remove grips from parts whose spec allows them. It
            // never adds one to a spec with AddVRGrip off.
            if (ShouldCreateVRGripForLimb(kv.Key, in spec, coverage))
            {
                // A host is recorded for finalising only when a grip was actually created on it.
                if (BeastGrips.AttachLimbGrip(rb, entity, marrowBody, host, colMap[kv.Key], scale, spec.HighPriorityGrip, out _) != null)
                    hostEntries.Add((host, partGo.transform));
            }
        }
        // Runs once, after every grip of this beast exists.
        BeastGrips.FinalizeHostGrips(hostEntries);
        // Runs after both passes, when every collider of the beast exists, because ignoring a pair
        // needs both colliders.
        ApplyInternalColliderIgnores(colMap, solidColliders);

        // Looks: body and head skinned to the same bone list, in one jelly material of the
        // beast's colour (shared by every beast of that colour) plus the eyes.
        var bones = new Transform[GangBeastsAssets.BodyBoneNodeIndices.Length];
        // The pack's bone list picks which skeleton nodes drive the mesh, in the order the mesh's
        // bone weights expect.
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = nodeTs[GangBeastsAssets.BodyBoneNodeIndices[i]];
        }
        Material jelly = GangBeastsAssets.CreateJellyMaterial(color);
        // The hips part serves as the root bone. If the skeleton lacks it, this is null.
        Transform hipsT = FindChildByName(root, "actor_hips_collider");
        // Either renderer can be null when its mesh is not loaded, and the brain receives it as it
        // is.
        SkinnedMeshRenderer bodySmr = CreateSkinnedPart(root, "GB_Body", GangBeastsAssets.BodyMesh, bones, hipsT, jelly);
        SkinnedMeshRenderer headSmr = CreateSkinnedPart(root, "GB_Head", GangBeastsAssets.HeadMesh, bones, hipsT, jelly);

        // Costume pieces hang on the head's skeleton node, so they move with the skinned head.
        AttachCostumeAccessories(costume, nodeTs[GangBeastsAssets.HeadBoneNodeIndex], color, ModPreferences.QuestPerfMode.Value);

        // Three KO stars 0.16 m out from the hidden root's centre, 120 degrees apart.
        var starsRoot = new GameObject("GB_KOStars").transform;
        starsRoot.SetParent(root, false);
        var koStars = new List<Transform>(3);
        for (int i = 0; i < 3; i++)
        {
            var star = new GameObject($"GB_KOStar_{i}");
            star.transform.SetParent(starsRoot, false);
            // The angles are 0, 120 and 240 degrees, which place the stars at (0.16, 0, 0),
            // (-0.08, 0, 0.139) and (-0.08, 0, -0.139).
            float ang = i * 120f * Mathf.Deg2Rad;
            star.transform.localPosition = new Vector3(Mathf.Cos(ang) * 0.16f, 0f, Mathf.Sin(ang) * 0.16f);
            star.AddComponent<MeshFilter>().sharedMesh = GangBeastsAssets.StarMesh;
            var starRen = star.AddComponent<MeshRenderer>();
            starRen.sharedMaterial = GangBeastsAssets.GetSharedStarMaterial();
            starRen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            koStars.Add(star.transform);
        }
        // Built hidden. The stars stay off until something enables starsRoot, which is handed to
        // the brain.
        starsRoot.gameObject.SetActive(false);

        var audio = rootGo.AddComponent<AudioSource>();
        // Fully 3D, so a beast is heard from where it stands.
        audio.spatialBlend = 1f;

        // The lists are handed over in the order they were filled in the second pass, so index i
        // of marrowBodies, sensors, hosts and impacts belongs to the same part.
        brain.BindBeast(root, partBodies, marrowBodies, solidColliders, sensors, hosts, impacts, bodySmr, headSmr, audio,
            starsRoot, koStars, archetype, gangId, scale, massScale, isWaveEnemy);

        MelonLogger.Msg($"[GangBeastsAI] Spawned beast #{_spawnCounter}: {archetype}, gang {gangId}, {costume}{(isWaveEnemy ? ", wave enemy" : "")} at {position}.");
        return brain;
    }

    /// <summary>
    /// One skinned renderer under the root. The head mesh's second submesh is the eyes; a mesh
    /// that is not loaded gives no renderer.
    /// </summary>
    private static SkinnedMeshRenderer CreateSkinnedPart(Transform root, string name, Mesh mesh, Transform[] bones, Transform rootBone, Material jelly)
    {
        if (mesh == null) return null;
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        var smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        // Unity's bones property takes an Il2Cpp array, so the managed array is wrapped here.
        smr.bones = new Il2CppReferenceArray<Transform>(bones);
        smr.rootBone = rootBone;
        // Material order follows submesh order: submesh 0 is jelly and submesh 1 gets the shared
        // eye material.
        if (mesh.subMeshCount >= 2)
            smr.sharedMaterials = new Il2CppReferenceArray<Material>(new Material[] { jelly, GangBeastsAssets.GetSharedEyeMaterial() });
        else
            smr.sharedMaterial = jelly;
        // The shadow and skin-quality preferences are read for each new renderer, so a change
        // affects beasts spawned afterwards.
        smr.shadowCastingMode = ModPreferences.EnableShadows.Value ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        smr.quality = GetSkinQuality(ModPreferences.VisualQuality.Value);
        return smr;
    }

    /// <summary>
    /// Tries the preferred direction first, then 90 degrees right, 90 degrees left and straight
    /// behind, and takes the first one that passes both the wall test and the floor test. If none
    /// passes, it falls back to the preferred direction.
    /// </summary>
    private static void ResolveSafeSpawnPosition(Vector3 feetOrigin, Vector3 preferredDir, float distanceAhead, out Vector3 spawnPos, out Vector3 usedDir)
    {
        // The wall probe runs 1.05 m above the feet estimate, at about chest height.
        Vector3 eye = feetOrigin + Vector3.up * 1.05f;
        var rigManager = BoneLib.Player.RigManager;
        var rigTransform = rigManager != null ? rigManager.transform : null;
        float[] yawOffsets = new[] { 0f, 90f, -90f, 180f };
        for (int idx = 0; idx < yawOffsets.Length; idx++)
        {
            var yaw = yawOffsets[idx];
            Vector3 candidateDir = idx == 0 ? preferredDir : (Quaternion.Euler(0, yaw, 0) * preferredDir);
            float allowedDist = distanceAhead;
            // The probe reaches 0.4 m past the target distance, so a wall just beyond the spawn
            // point still counts.
            if (Physics.Raycast(eye, candidateDir, out var wallHit, distanceAhead + 0.4f, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore))
            {
                // Hits on the player's own rig or on another beast do not count as walls.
                bool isPlayer = rigTransform != null && wallHit.transform != null && wallHit.transform.IsChildOf(rigTransform);
                bool isBeast = wallHit.rigidbody != null && GangBeastBrain.TryGetBeastByRigidbody(wallHit.rigidbody, out _);
                // A surface only counts as a wall when its normal's upward part is below 0.55.
                // Ramps and floors hit by the probe leave the distance unchanged.
                if (!isPlayer && !isBeast && wallHit.normal.y < 0.55f)
                {
                    // The beast stands 0.55 m back from the wall. Example with 2.4 m: a wall at
                    // 2.0 m allows 1.45 m, while a wall at 1.6 m leaves 1.05 m, which is under
                    // 1.15 m, so that direction is skipped.
                    allowedDist = wallHit.distance - 0.55f;
                    if (allowedDist < 1.15f) continue;
                }
            }
            Vector3 target = feetOrigin + candidateDir * allowedDist;
            // The floor probe starts 2.1 m above the target and reaches 4.4 m below it. A floor
            // qualifies when it is walkable (normal up at least 0.5), is not part of the player
            // rig, and lies within 3.6 m of the feet height.
            if (Physics.Raycast(target + Vector3.up * 2.1f, Vector3.down, out var floorHit, 6.5f, BeastGrips.SolidRayMask, QueryTriggerInteraction.Ignore)
                && floorHit.transform != null
                && floorHit.normal.y >= 0.5f
                && (rigTransform == null || !floorHit.transform.IsChildOf(rigTransform))
                && Mathf.Abs(floorHit.point.y - feetOrigin.y) <= 3.6f)
            {
                // The beast is raised 8 cm above the hit point so its colliders do not start
                // inside the floor.
                spawnPos = new Vector3(target.x, floorHit.point.y + 0.08f, target.z);
                usedDir = candidateDir;
                return;
            }
        }
        // The fallback skips the floor check: it goes at most 2.2 m out (2.4 becomes 2.2) and 0.85
        // m up, and lets the beast drop from there.
        usedDir = preferredDir;
        spawnPos = feetOrigin + preferredDir * Mathf.Min(distanceAhead, 2.2f) + Vector3.up * 0.85f;
    }

    /// <summary>
    /// Maps a physics preset to solver position and velocity iteration counts. Any preset not
    /// listed gets 8 and 8.
    /// </summary>
    public static void GetSolverBudget(PhysicsQualityPreset preset, out int solverIter, out int velIter)
    {
        switch (preset)
        {
            case PhysicsQualityPreset.PotatoMaxFPS:
                solverIter = 4; velIter = 4; break;
            case PhysicsQualityPreset.Quest3SBalanced:
                solverIter = 5; velIter = 5; break;
            case PhysicsQualityPreset.UltraAuthentic:
                solverIter = 8; velIter = 12; break;
            default:
                solverIter = 8; velIter = 8; break;
        }
    }

    /// <summary>
    /// Bones per vertex by visual quality: 1 for MaxFPSMinimal, 2 for QuestBalanced, 4 for
    /// UltraFull.
    /// </summary>
    public static SkinQuality GetSkinQuality(BeastVisualQuality quality)
    {
        // Any value other than the first two also gets four bones.
        return quality == BeastVisualQuality.MaxFPSMinimal ? SkinQuality.Bone1
            : quality == BeastVisualQuality.QuestBalanced ? SkinQuality.Bone2 : SkinQuality.Bone4;
    }

    /// <summary>
    /// There are three tiers: Essential4Limbs grips head, both hands and chest; FullBody16Limbs
    /// grips every part whose spec allows it (16 parts); any other coverage adds feet, hips and
    /// waist to the essentials for 8 parts.
    /// </summary>
    private static bool ShouldCreateVRGripForLimb(string nodeName, in LimbPhysicsSpec spec, BeastGripCoverage coverage)
    {
        if (!spec.AddVRGrip) return false;
        if (coverage == BeastGripCoverage.FullBody16Limbs) return true;

        bool essential = spec.Role == BeastLimbRole.Head || spec.Role == BeastLimbRole.LeftHand || spec.Role == BeastLimbRole.RightHand
                      || string.Equals(nodeName, "actor_chest_collider", StringComparison.Ordinal);
        if (coverage == BeastGripCoverage.Essential4Limbs) return essential;

        return essential || spec.Role == BeastLimbRole.LeftFoot || spec.Role == BeastLimbRole.RightFoot
            || string.Equals(nodeName, "actor_hips_collider", StringComparison.Ordinal)
            || string.Equals(nodeName, "actor_waist_collider", StringComparison.Ordinal);
    }

    private static void EnsurePhysicMaterials()
    {
        // A zero Pointer means the Il2Cpp wrapper still exists but its native material was
        // destroyed, so the material is made again.
        if (_bodyPhysMat == null || _bodyPhysMat.Pointer == IntPtr.Zero)
        {
            // The Minimum combine keeps the body's friction and bounce at or below these values
            // against any surface, so the jelly slides easily.
            _bodyPhysMat = new PhysicMaterial("GB_JellyPhysMat") {
                dynamicFriction = 0.450f,
                staticFriction = 0.450f,
                bounciness = 0.08f,
                frictionCombine = PhysicMaterialCombine.Minimum,
                bounceCombine = PhysicMaterialCombine.Minimum
            };
            // HideAndDontSave keeps the material out of the hierarchy and out of Unity's
            // unused-asset unloading.
            _bodyPhysMat.hideFlags = HideFlags.HideAndDontSave;
        }

        if (_ballPhysMat == null || _ballPhysMat.Pointer == IntPtr.Zero)
        {
            // Average friction and Maximum bounce apply at the ball's contacts, so it grips the
            // ground far harder than the body.
            _ballPhysMat = new PhysicMaterial("GB_BallPhysMat") {
                dynamicFriction = 0.95f,
                staticFriction = 0.95f,
                bounciness = 0.02f,
                frictionCombine = PhysicMaterialCombine.Average,
                bounceCombine = PhysicMaterialCombine.Maximum
            };
            _ballPhysMat.hideFlags = HideFlags.HideAndDontSave;
        }
    }

    /// <summary>
    /// One row of the part table. It holds mass units, collider shape, the parent joint's motions,
    /// limits and passive drive, and the role and flags handed on to sensors and grips.
    /// </summary>
    private readonly struct LimbPhysicsSpec
    {
        public readonly float GbMass;
        public readonly int ColliderKind; // 0 = Capsule, 1 = Sphere
        public readonly Vector3 Center;
        public readonly float Radius;
        public readonly float Height;
        public readonly int Direction;
        /// <summary>
        /// The name of the parent part whose body the joint attaches to. Null means the part gets
        /// no joint.
        /// </summary>
        public readonly string ConnectedTo;
        public readonly ConfigurableJointMotion AxMot, AyMot, AzMot;
        /// <summary>
        /// Set only on the spring helper. It opens the joint's Y axis to a limited linear spring.
        /// </summary>
        public readonly bool SpringYLinear;
        /// <summary>
        /// Angular limits in degrees: LowX and HighX bound the X swing, and LimY and LimZ are
        /// symmetric limits on Y and Z.
        /// </summary>
        public readonly float LowX, HighX, LimY, LimZ;
        public readonly float PassiveSpring, PassiveDamper;
        public readonly BeastLimbRole Role;
        public readonly FemurPartType PartType;
        /// <summary>
        /// GroundCheck goes to the limb sensor, and the two grip flags are read by
        /// ShouldCreateVRGripForLimb and AttachLimbGrip.
        /// </summary>
        public readonly bool GroundCheck, AddVRGrip, HighPriorityGrip;

        public LimbPhysicsSpec(float gbMass, int colKind, Vector3 center, float radius, float height, int dir, string connectedTo,
            ConfigurableJointMotion axMot, ConfigurableJointMotion ayMot, ConfigurableJointMotion azMot, bool springY,
            float lowX, float highX, float limY, float limZ, float passiveSpr, float passiveDmp,
            BeastLimbRole role, FemurPartType partType, bool groundCheck, bool addGrip, bool highPrioGrip)
        {
            GbMass = gbMass; ColliderKind = colKind; Center = center; Radius = radius; Height = height; Direction = dir; ConnectedTo = connectedTo;
            AxMot = axMot; AyMot = ayMot; AzMot = azMot; SpringYLinear = springY;
            LowX = lowX; HighX = highX; LimY = limY; LimZ = limZ;
            PassiveSpring = passiveSpr; PassiveDamper = passiveDmp;
            Role = role; PartType = partType; GroundCheck = groundCheck; AddVRGrip = addGrip; HighPriorityGrip = highPrioGrip;
        }
    }

    /// <summary>
    /// Short aliases keep the spec table's rows readable.
    /// </summary>
    private const ConfigurableJointMotion Locked = ConfigurableJointMotion.Locked;
    private const ConfigurableJointMotion Limited = ConfigurableJointMotion.Limited;
    private const ConfigurableJointMotion Free = ConfigurableJointMotion.Free;

    /// <summary>
    /// Twenty parts rooted at the hips. Their masses total 125 units, so a Normal beast weighs 60
    /// kg, a Tiny 27 kg, a BigBrute 120 kg and a BossTitan 270 kg. The arms and legs are mirrored
    /// rows, and the ball hangs below the crotch through the spring helper.
    /// </summary>
    private static readonly Dictionary<string, LimbPhysicsSpec> _specs = new Dictionary<string, LimbPhysicsSpec>(StringComparer.Ordinal)
    {
        ["actor_hips_collider"]   = new LimbPhysicsSpec(10f, 0, new Vector3(0f, 0f,   0f),    0.178f, 0.49f,  0, null, Locked,  Locked,  Locked,  false, 0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.Body,        FemurPartType.Body, true,  true,  false),
        ["actor_crotch_collider"] = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, 0f,   0f),    0.10f,  0.35f,  0, "actor_hips_collider",  Locked,  Locked,  Locked,  false, 0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.Body,        FemurPartType.Body, false, false, false),
        ["actor_waist_collider"]  = new LimbPhysicsSpec(10f, 0, new Vector3(0f, 0.212f, -0.01f), 0.18f,  0.49f,  0, "actor_hips_collider",  Limited, Limited, Limited, false, -40f,  40f,  20f,  20f,  10f,  2.5f,  BeastLimbRole.Body,        FemurPartType.Body, true,  true,  false),
        ["actor_stomach_collider"] = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, 0f,   0f),    0.116f, 0.437f, 0, "actor_waist_collider",  Locked,  Locked,  Locked,  false, 0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.Body,        FemurPartType.Body, false, false, false),
        ["actor_chest_collider"]  = new LimbPhysicsSpec(10f, 0, new Vector3(0f, 0.254f, -0.013f), 0.193f, 0.55f,  0, "actor_waist_collider",  Limited, Limited, Limited, false, -40f,  40f,  20f,  20f,  12f,  3f,    BeastLimbRole.Body,        FemurPartType.Body, true,  true,  false),
        ["actor_head_collider"]   = new LimbPhysicsSpec( 5f, 1, new Vector3(0f, 0.165f, 0.057f), 0.212f, 0f,   1, "actor_chest_collider",  Limited, Limited, Limited, false, -40f,  40f,  40f,  40f,  10f,  2.2f,  BeastLimbRole.Head,        FemurPartType.Head, true,  true,  true),

        ["actor_leftArm_collider"]    = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.136f, 0f), 0.066f, 0.404f, 1, "actor_chest_collider",  Limited, Limited, Limited, false, -64f,  90f,  20f,  80f,  8f,   1.8f,  BeastLimbRole.Body,        FemurPartType.Limb, true,  true,  false),
        ["actor_leftForarm_collider"] = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.156f, 0f), 0.052f, 0.409f, 1, "actor_leftArm_collider",  Limited, Limited, Limited, false,   0f, 120f,  20f,  20f,  8f,   1.8f,  BeastLimbRole.Body,        FemurPartType.Limb, true,  true,  false),
        ["actor_leftHand_collider"]   = new LimbPhysicsSpec( 5f, 1, new Vector3(0f, 0f,   0f),    0.058f, 0f,     1, "actor_leftForarm_collider",Limited, Limited, Limited, false, -25f,  25f,  25f,  25f,  6f,   1.2f,  BeastLimbRole.LeftHand,    FemurPartType.Foot, true,  true,  true),
        ["actor_rightArm_collider"]    = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.136f, 0f), 0.066f, 0.404f, 1, "actor_chest_collider",  Limited, Limited, Limited, false, -64f,  90f,  20f,  80f,  8f,   1.8f,  BeastLimbRole.Body,        FemurPartType.Limb, true,  true,  false),
        ["actor_rightForarm_collider"] = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.156f, 0f), 0.052f, 0.409f, 1, "actor_rightArm_collider",  Limited, Limited, Limited, false,   0f, 120f,  20f,  20f,  8f,   1.8f,  BeastLimbRole.Body,        FemurPartType.Limb, true,  true,  false),
        ["actor_rightHand_collider"]  = new LimbPhysicsSpec( 5f, 1, new Vector3(0f, 0f,   0f),    0.058f, 0f,     1, "actor_rightForarm_collider",Limited, Limited, Limited, false, -25f,  25f,  25f,  25f,  6f,   1.2f,  BeastLimbRole.RightHand,   FemurPartType.Foot, true,  true,  true),

        ["actor_leftThigh_collider"]  = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.092f, 0f), 0.062f, 0.3f,  1, "actor_hips_collider",  Limited, Limited, Limited, false, -80f,  80f,  20f,  20f,  10f,  2.2f,  BeastLimbRole.Body,        FemurPartType.Limb, true,  true,  false),
        ["actor_leftLeg_collider"]    = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.036f, 0f), 0.052f, 0.2f,  1, "actor_leftThigh_collider", Limited, Locked,  Locked,  false,-90f,   0f,   0f,   0f,  10f,  2.2f,  BeastLimbRole.Body,        FemurPartType.Foot, true,  true,  false),
        ["actor_leftFoot_helper"]     = new LimbPhysicsSpec( 5f, 1, new Vector3(0f, 0f,   0.015f), 0.024f,0f,    1, "actor_leftLeg_collider",  Locked,  Locked,  Locked,  false, 0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.LeftFoot,    FemurPartType.Foot, true,  true,  true),
        ["actor_rightThigh_collider"] = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.092f, 0f), 0.062f, 0.3f,  1, "actor_hips_collider",  Limited, Limited, Limited, false, -80f,  80f,  20f,  20f,  10f,  2.2f,  BeastLimbRole.Body,        FemurPartType.Limb, true,  true,  false),
        ["actor_rightLeg_collider"]    = new LimbPhysicsSpec( 5f, 0, new Vector3(0f, -0.036f, 0f), 0.052f, 0.2f,  1, "actor_rightThigh_collider", Limited, Locked,  Locked,  false,-90f,   0f,   0f,   0f,  10f,  2.2f,  BeastLimbRole.Body,        FemurPartType.Foot, true,  true,  false),
        ["actor_rightFoot_helper"]     = new LimbPhysicsSpec( 5f, 1, new Vector3(0f, 0f,   0.015f), 0.024f,0f,    1, "actor_rightLeg_collider",  Locked,  Locked,  Locked,  false, 0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.RightFoot,   FemurPartType.Foot, true,  true,  true),
        ["actor_spring_helper"] = new LimbPhysicsSpec(10f, 1, new Vector3(0f, 0f,   0f), 0.095f, 0f,   1, "actor_crotch_collider", Locked,  Locked,  Locked,  true,  0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.Body,        FemurPartType.Body, false, false, false),

        ["actor_ball_collider"]       = new LimbPhysicsSpec(10f, 1, new Vector3(0f, 0f,   0f),0.2f,  0f,    1, "actor_spring_helper",   Free,    Free,    Free,    false, 0f,   0f,   0f,   0f,   0f,   0f,   BeastLimbRole.LocomotionBall,FemurPartType.Foot, true,  false, false)
    };

    /// <summary>
    /// Pairs of overlapping or neighbouring parts whose collisions are turned off, so that joints
    /// are not pushed apart by their own colliders.
    /// </summary>
    private static readonly (string, string)[] _gbIgnorePairs =
    {
        ("actor_chest_collider", "actor_head_collider"),
        ("actor_chest_collider", "actor_leftArm_collider"),
        ("actor_chest_collider", "actor_leftForarm_collider"),
        ("actor_chest_collider", "actor_rightArm_collider"),
        ("actor_chest_collider", "actor_rightForarm_collider"),
        ("actor_chest_collider", "actor_stomach_collider"),
        ("actor_chest_collider", "actor_waist_collider"),
        ("actor_chest_collider", "actor_crotch_collider"),
        ("actor_waist_collider", "actor_stomach_collider"),
        ("actor_waist_collider", "actor_crotch_collider"),
        ("actor_stomach_collider", "actor_crotch_collider"),
        ("actor_hips_collider", "actor_chest_collider"),
        ("actor_hips_collider", "actor_waist_collider"),
        ("actor_hips_collider", "actor_stomach_collider"),
        ("actor_hips_collider", "actor_crotch_collider"),
        ("actor_hips_collider", "actor_leftThigh_collider"),
        ("actor_hips_collider", "actor_leftLeg_collider"),
        ("actor_hips_collider", "actor_rightThigh_collider"),
        ("actor_hips_collider", "actor_rightLeg_collider"),
        ("actor_leftForarm_collider", "actor_leftArm_collider"),
        ("actor_leftForarm_collider", "actor_leftHand_collider"),
        ("actor_leftArm_collider", "actor_leftHand_collider"),
        ("actor_rightForarm_collider", "actor_rightArm_collider"),
        ("actor_rightForarm_collider", "actor_rightHand_collider"),
        ("actor_rightArm_collider", "actor_rightHand_collider"),
        ("actor_leftThigh_collider", "actor_stomach_collider"),
        ("actor_leftThigh_collider", "actor_crotch_collider"),
        ("actor_leftThigh_collider", "actor_leftLeg_collider"),
        ("actor_rightThigh_collider", "actor_stomach_collider"),
        ("actor_rightThigh_collider", "actor_crotch_collider"),
        ("actor_rightThigh_collider", "actor_rightLeg_collider"),
        ("actor_leftLeg_collider", "actor_leftFoot_helper"),
        ("actor_leftThigh_collider", "actor_leftFoot_helper"),
        ("actor_rightLeg_collider", "actor_rightFoot_helper"),
        ("actor_rightThigh_collider", "actor_rightFoot_helper"),
        ("actor_head_collider", "actor_leftArm_collider"),
        ("actor_head_collider", "actor_rightArm_collider"),
    };

    /// <summary>
    /// First turns off the listed pairs, skipping any pair with a missing part. Then it lets the
    /// ball, spring helper, crotch and stomach pass through every other part of the same beast, so
    /// those parts only collide with things outside it.
    /// </summary>
    private static void ApplyInternalColliderIgnores(Dictionary<string, Collider> colMap, List<Collider> solidColliders)
    {
        foreach (var (a, b) in _gbIgnorePairs)
        {
            if (colMap.TryGetValue(a, out var ca) && colMap.TryGetValue(b, out var cb))
            {
                Physics.IgnoreCollision(ca, cb, true);
            }
        }
        var passthroughBodyCols = new[] {
            "actor_ball_collider", "actor_spring_helper",
            "actor_crotch_collider", "actor_stomach_collider"
        };
        foreach (var name in passthroughBodyCols)
        {
            if (!colMap.TryGetValue(name, out var bodyCol)) continue;
            for (int i = 0; i < solidColliders.Count; i++)
            {
                // A collider is not ignored against itself.
                if (solidColliders[i] != bodyCol)
                    Physics.IgnoreCollision(bodyCol, solidColliders[i], true);
            }
        }
    }

    /// <summary>
    /// Searches only the direct children, with exact ordinal matching, and returns the first match
    /// or null.
    /// </summary>
    private static Transform FindChildByName(Transform parent, string exactName)
    {
        if (parent == null) return null;
        for (int i = 0; i < parent.childCount; i++)
        {
            var c = parent.GetChild(i);
            if (c != null && string.Equals(c.name, exactName, StringComparison.Ordinal))
                return c;
        }
        return null;
    }

    /// <summary>
    /// Builds the costume's pieces under the head node. Nothing is added for ClassicJelly, when the
    /// head node is missing, or for a piece whose mesh is not loaded.
    /// </summary>
    private static void AttachCostumeAccessories(BeastCostumeChoice costume, Transform headBoneT, Color beastColor, bool questPerf)
    {
        if (costume == BeastCostumeChoice.ClassicJelly || headBoneT == null) return;

        // CapAndShades and CapAndMustache each combine two pieces, and FullTrucker combines all
        // three.
        bool wantCap = costume == BeastCostumeChoice.BaseballCap || costume == BeastCostumeChoice.CapAndShades
                    || costume == BeastCostumeChoice.CapAndMustache || costume == BeastCostumeChoice.FullTrucker;
        bool wantGlasses = costume == BeastCostumeChoice.AviatorShades || costume == BeastCostumeChoice.CapAndShades
                        || costume == BeastCostumeChoice.FullTrucker;
        bool wantMustache = costume == BeastCostumeChoice.Mustache || costume == BeastCostumeChoice.CapAndMustache
                         || costume == BeastCostumeChoice.FullTrucker;
        // A 90-degree turn about the local X axis, used for the cap and the glasses but not for
        // the mustache.
        Quaternion pitchDown90 = new Quaternion(-0.7071068f, 0f, 0f, 0.7071068f);

        if (wantCap && GangBeastsAssets.CapMesh != null)
        {
            var capGo = new GameObject("costume_baseballCap");
            capGo.transform.SetParent(headBoneT, false);
            capGo.transform.localPosition = new Vector3(0f, -0.003f, -0.01f);
            capGo.transform.localRotation = pitchDown90;
            capGo.transform.localScale = Vector3.one;

            // Example with pure red: the cap body becomes (1, 0.25, 0.25) and the brim (0.45, 0,
            // 0).
            Color capBody = Color.Lerp(beastColor, Color.white, 0.25f);
            Color capBrim = Color.Lerp(beastColor, Color.black, 0.55f);

            // Unlike the glasses and hair, each cap gets its own new materials, because they carry
            // the beast's colour.
            var capBodyMat = GangBeastsAssets.CreateJellyMaterial(capBody, glossOverride: 0.3f, roughOverride: 0.05f);
            var capBrimMat = GangBeastsAssets.CreateJellyMaterial(capBrim, glossOverride: 0.35f, roughOverride: 0.1f);

            capGo.AddComponent<MeshFilter>().sharedMesh = GangBeastsAssets.CapMesh;
            var capRen = capGo.AddComponent<MeshRenderer>();
            // The cap casts shadows unless the performance mode is on. The glasses and mustache
            // never cast shadows.
            if (questPerf) capRen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Submesh 0 gets the body tint and submesh 1 the brim tint. A single-submesh cap gets
            // only the body tint.
            if (GangBeastsAssets.CapMesh.subMeshCount >= 2)
                capRen.materials = new Il2CppReferenceArray<Material>(new Material[] { capBodyMat, capBrimMat });
            else
                capRen.sharedMaterial = capBodyMat;
        }

        if (wantGlasses && GangBeastsAssets.GlassesMesh != null)
        {
            var glassesGo = new GameObject("costume_aviatorGlasses");
            glassesGo.transform.SetParent(headBoneT, false);
            glassesGo.transform.localPosition = Vector3.zero;
            glassesGo.transform.localRotation = pitchDown90;
            glassesGo.transform.localScale = Vector3.one;

            GangBeastsAssets.GetSharedGlassesMaterials(out Material frameMat, out Material lensMat);

            glassesGo.AddComponent<MeshFilter>().sharedMesh = GangBeastsAssets.GlassesMesh;
            var glassRen = glassesGo.AddComponent<MeshRenderer>();
            glassRen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // A single-submesh glasses mesh is drawn entirely in the lens material.
            if (GangBeastsAssets.GlassesMesh.subMeshCount >= 2)
                glassRen.materials = new Il2CppReferenceArray<Material>(new Material[] { frameMat, lensMat });
            else
                glassRen.sharedMaterial = lensMat;
        }

        if (wantMustache && GangBeastsAssets.MustacheMesh != null)
        {
            GameObject mustacheGo = new GameObject("costume_horseshoeFacialHair");
            mustacheGo.transform.SetParent(headBoneT, false);
            mustacheGo.transform.localPosition = Vector3.zero;
            mustacheGo.transform.localRotation = Quaternion.identity;
            mustacheGo.transform.localScale = Vector3.one;

            // Each mustache picks one of the shared hair materials at random, so beasts of the
            // same costume can differ in hair colour.
            Material hairMat = GangBeastsAssets.GetRandomSharedHairMaterial();

            mustacheGo.AddComponent<MeshFilter>().sharedMesh = GangBeastsAssets.MustacheMesh;
            var mren = mustacheGo.AddComponent<MeshRenderer>();
            mren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mren.sharedMaterial = hairMat;
        }
    }
}
