/*
 * Builds Sett's survivor once, when CreateSurvivor is called; the plugin's Awake makes that call.
 * CreateSurvivor fills the shared bodyPrefab field first, because AddStateMachine, AddSkill and
 * CreateModel all add components or children to it and must run after it is set. The model is
 * built from the base skeleton and mesh, and the display prefab is cloned from it. Skins are then
 * created for both, and last the body and survivor def are registered. The cameraParams array is
 * shared with the emote states, which pick an entry by casting a SettCameraParams value to int.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using SettMod.Modules.LeagueSkins;
using SettMod.SkillStates;
using SettMod.States;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace SettMod.Modules
{
    /// <summary>
    /// Builds Sett's body and display prefabs, with the model made from the embedded base League
    /// skeleton and mesh, his skills and his skins, and adds them to the game's content.
    /// </summary>
    internal static class SettSurvivor
    {
        /// <summary>
        /// Used for the source object, the prefab clone and the survivor def's name.
        /// </summary>
        internal const string bodyName = "SettBody";
        /// <summary>
        /// CreateModel names the mesh object with it, and RendererInfos finds that object again by
        /// this name through the ChildLocator.
        /// </summary>
        internal const string meshChildName = "SettMesh";

        /// <summary>One camera setting for each SettCameraParams value, in its order and named after it.</summary>
        internal static readonly CharacterCameraParams[] cameraParams = ((SettCameraParams[])Enum.GetValues(typeof(SettCameraParams))).Select(value =>
        {
            // Indexing this array by (int)value, as CreateSurvivor and BaseEmote do, matches only
            // while the enum's values run 0, 1, 2 and so on without gaps, since GetValues returns
            // them in value order.
            CharacterCameraParams settings = ScriptableObject.CreateInstance<CharacterCameraParams>();
            settings.name = value.ToString();
            return settings;
        }).ToArray();

        /// <summary>
        /// Null until CreateSurvivor runs; the helper methods below add to it.
        /// </summary>
        internal static GameObject bodyPrefab;
        internal static GameObject displayPrefab;

        internal static void CreateSurvivor()
        {
            // Built on a prefab copy, so nothing on it wakes or runs until the game spawns the body.
            GameObject source = new GameObject(bodyName);
            bodyPrefab = PrefabAPI.InstantiateClone(source, bodyName);
            // The temporary source is destroyed once it has been cloned.
            UnityEngine.Object.Destroy(source);

            CharacterBody body = bodyPrefab.AddComponent<CharacterBody>();
            body.baseNameToken = SettTokens.prefix + "NAME";
            bodyPrefab.AddComponent<TeamComponent>();
            bodyPrefab.AddComponent<CharacterMotor>();
            bodyPrefab.AddComponent<HealthComponent>();
            bodyPrefab.AddComponent<InputBankTest>();
            bodyPrefab.AddComponent<NetworkIdentity>();
            bodyPrefab.AddComponent<CameraTargetParams>().cameraParams = cameraParams[(int)SettCameraParams.DEFAULT];
            bodyPrefab.AddComponent<GritComponent>();
            // Each machine starts in, and returns to, the same state: SettMain for "Body" and Idle
            // for "Weapon".
            AddStateMachine("Body", typeof(SettMain));
            AddStateMachine("Weapon", typeof(Idle));

            SkillLocator skillLocator = bodyPrefab.AddComponent<SkillLocator>();
            // Only the secondary and special slots are given skills here.
            skillLocator.secondary = AddSkill(new SkillDefInfo(SettTokens.prefix + "SECONDARY_HAYMAKER_NAME", SettTokens.prefix + "SECONDARY_HAYMAKER_DESCRIPTION", null, new SerializableEntityStateType(typeof(Haymaker))));
            skillLocator.special = AddSkill(new SkillDefInfo(SettTokens.prefix + "SPECIAL_SHOWSTOPPER_NAME", SettTokens.prefix + "SPECIAL_SHOWSTOPPER_DESCRIPTION", null, new SerializableEntityStateType(typeof(ShowStopper))));

            // Must come after bodyPrefab is set, because the model is parented under it.
            GameObject model = CreateModel(out SkinnedMeshRenderer renderer);
            bodyPrefab.AddComponent<ModelLocator>().modelTransform = model.transform;
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            // The single entry points the mesh renderer at a new material using the Assets.hotpoo
            // shader.
            characterModel.baseRendererInfos = RendererInfos(model.GetComponent<ChildLocator>(), new CustomRendererInfo[]
            {
                new CustomRendererInfo { childName = meshChildName, material = new Material(Assets.hotpoo) }
            });
            model.AddComponent<ModelSkinController>();

            // The display model is a copy made before the skins, which add their parts to both.
            displayPrefab = PrefabAPI.InstantiateClone(model, "SettDisplay", false);
            // Skins get both the body model and the display copy, so each one's
            // ModelSkinController is filled.
            CreateSkins(model, renderer, characterModel, displayPrefab);

            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = bodyName;
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.displayNameToken = SettTokens.prefix + "NAME";
            survivorDef.descriptionToken = SettTokens.prefix + "DESCRIPTION";
            // The Host takes this survivor def as the last one added.
            ContentAddition.AddBody(bodyPrefab);
            ContentAddition.AddSurvivorDef(survivorDef);
        }

        private static void AddStateMachine(string customName, Type mainState)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = customName;
            machine.initialStateType = new SerializableEntityStateType(mainState);
            machine.mainStateType = new SerializableEntityStateType(mainState);
        }

        /// <summary>
        /// Copies each SkillDefInfo field onto a new SkillDef and registers it. The def is wrapped
        /// in a one-variant SkillFamily, and a new GenericSkill on bodyPrefab points at that
        /// family; each call adds another GenericSkill.
        /// </summary>
        private static GenericSkill AddSkill(SkillDefInfo info)
        {
            SkillDef skillDef = ScriptableObject.CreateInstance<SkillDef>();
            skillDef.name = info.skillName;
            skillDef.skillName = info.skillName;
            skillDef.skillNameToken = info.skillNameToken;
            skillDef.skillDescriptionToken = info.skillDescriptionToken;
            skillDef.icon = info.skillIcon;
            skillDef.activationState = info.activationState;
            skillDef.activationStateMachineName = info.activationStateMachineName;
            skillDef.interruptPriority = info.interruptPriority;
            skillDef.baseMaxStock = info.baseMaxStock;
            skillDef.baseRechargeInterval = info.baseRechargeInterval;
            skillDef.rechargeStock = info.rechargeStock;
            skillDef.requiredStock = info.requiredStock;
            skillDef.stockToConsume = info.stockToConsume;
            skillDef.resetCooldownTimerOnUse = info.resetCooldownTimerOnUse;
            skillDef.mustKeyPress = info.mustKeyPress;
            skillDef.keywordTokens = info.keywordTokens;
            skillDef.isCombatSkill = info.isCombatSkill;
            skillDef.cancelSprintingOnActivation = info.cancelSprintingOnActivation;
            skillDef.fullRestockOnAssign = info.fullRestockOnAssign;
            skillDef.beginSkillCooldownOnSkillEnd = info.beginSkillCooldownOnSkillEnd;
            skillDef.canceledFromSprinting = info.canceledFromSprinting;
            skillDef.forceSprintDuringState = info.forceSprintDuringState;
            ContentAddition.AddSkillDef(skillDef);

            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new SkillFamily.Variant[] { new SkillFamily.Variant { skillDef = skillDef } };
            ContentAddition.AddSkillFamily(family);

            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill._skillFamily = family;
            return skill;
        }

        /// <summary>
        /// The model from the embedded base skeleton and mesh: a bone per joint, named and parented
        /// as in the skeleton, at the joint's rest position and without rotation, which is the rig
        /// LeagueSkinBuilder maps the skins onto, and one skinned renderer with the base mesh.
        /// </summary>
        private static GameObject CreateModel(out SkinnedMeshRenderer renderer)
        {
            LeagueSkeleton skeleton = LeagueSkeleton.Read(LeagueResources.Load(LeagueSkinBuilder.BaseFolder, LeagueSkinBuilder.BaseSkeletonFile));
            LeagueMesh mesh = LeagueMesh.Read(LeagueResources.Load(LeagueSkinBuilder.BaseFolder, LeagueSkinBuilder.BaseMeshFile));

            GameObject model = new GameObject("mdlSett");
            model.transform.SetParent(bodyPrefab.transform, false);
            model.AddComponent<Animator>();

            // Bone i stands for joint i, so skeleton.parents and the mesh's influence table index
            // straight into this array.
            Transform[] bones = skeleton.names.Select(name => new GameObject(name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                int parent = skeleton.parents[i];
                // A negative parent makes the joint a child of the model itself. With no rotation
                // anywhere, local position is the difference of rest positions: a joint at (0, 1,
                // 0) under a parent at (0, 0.6, 0) gets local (0, 0.4, 0).
                bones[i].SetParent(parent >= 0 ? bones[parent] : model.transform, false);
                bones[i].localPosition = RestPosition(skeleton, i) - (parent >= 0 ? RestPosition(skeleton, parent) : Vector3.zero);
            }

            GameObject meshObject = new GameObject(meshChildName);
            meshObject.transform.SetParent(model.transform, false);
            // Emote props are in the game already and are not part of the body.
            HashSet<string> excluded = new HashSet<string>(LeagueSkinBuilder.BaseExcludedParts, StringComparer.OrdinalIgnoreCase);
            // Each part outside the excluded set adds its index range, compared
            // case-insensitively; a part with indexStart 30 and indexCount 6 contributes
            // mesh.indices[30] to [35].
            int[] triangles = mesh.parts.Where(part => !excluded.Contains(part.name)).SelectMany(part => Enumerable.Range(part.indexStart, part.indexCount)).Select(i => (int)mesh.indices[i]).ToArray();
            if (LeagueSkinBuilder.ReverseWinding)
            {
                // Swapping the second and third index of each triangle reverses its winding, which
                // flips the side that faces front. The i + 2 bound stops at the last complete
                // triangle.
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int swap = triangles[i + 1];
                    triangles[i + 1] = triangles[i + 2];
                    triangles[i + 2] = swap;
                }
            }

            Mesh unityMesh = new Mesh { name = "SettBase" };
            // Vertices use the same LeagueUnitScale as RestPosition, so the mesh and bones line up
            // in one space.
            unityMesh.vertices = mesh.positions.Select(position => position * LeagueSkinBuilder.LeagueUnitScale).ToArray();
            unityMesh.normals = mesh.normals;
            unityMesh.uv = mesh.uvs;
            unityMesh.boneWeights = Enumerable.Range(0, mesh.positions.Length).Select(vertex => BoneWeightOf(mesh, skeleton, vertex)).ToArray();
            // Triangles are set after vertices, since Unity checks triangle indices against the
            // vertex count already assigned.
            unityMesh.triangles = triangles;
            // Each bindpose is the bone's world-to-local matrix times the mesh object's
            // local-to-world, taken at rest. Bones left at rest therefore draw the mesh exactly as
            // built.
            unityMesh.bindposes = bones.Select(bone => bone.worldToLocalMatrix * meshObject.transform.localToWorldMatrix).ToArray();
            unityMesh.RecalculateBounds();

            renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = unityMesh;
            renderer.bones = bones;
            // A League skeleton lists its root joint first.
            renderer.rootBone = bones[0];
            renderer.localBounds = unityMesh.bounds;

            // Every bone, plus the mesh object, can be found by name; RendererInfos uses this
            // lookup, and states call FindModelChild with such names.
            model.AddComponent<ChildLocator>().transformPairs = bones.Append(meshObject.transform).Select(t => new ChildLocator.NameTransformPair { name = t.name, transform = t }).ToArray();
            return model;
        }

        /// <summary>
        /// Column 3 of a rest matrix holds its translation, scaled here into Unity units.
        /// </summary>
        private static Vector3 RestPosition(LeagueSkeleton skeleton, int joint) => (Vector3)skeleton.rest[joint].GetColumn(3) * LeagueSkinBuilder.LeagueUnitScale;

        private static BoneWeight BoneWeightOf(LeagueMesh mesh, LeagueSkeleton skeleton, int vertex)
        {
            // Each vertex has four influence slots, stored consecutively. Vertex 2, slot 1 reads
            // boneIndices[9], which skeleton.influences maps to a joint, and so to a bone index.
            int Bone(int slot) => skeleton.influences[mesh.boneIndices[vertex * 4 + slot]];
            return new BoneWeight
            {
                boneIndex0 = Bone(0), weight0 = mesh.weights[vertex * 4],
                boneIndex1 = Bone(1), weight1 = mesh.weights[vertex * 4 + 1],
                boneIndex2 = Bone(2), weight2 = mesh.weights[vertex * 4 + 2],
                boneIndex3 = Bone(3), weight3 = mesh.weights[vertex * 4 + 3],
            };
        }

        /// <summary>
        /// Shadows are cast by default for each renderer, which is found by child name through the
        /// ChildLocator.
        /// </summary>
        private static CharacterModel.RendererInfo[] RendererInfos(ChildLocator childLocator, CustomRendererInfo[] infos) => infos.Select(info => new CharacterModel.RendererInfo
        {
            renderer = childLocator.FindChild(info.childName).GetComponent<Renderer>(),
            defaultMaterial = info.material,
            defaultShadowCastingMode = ShadowCastingMode.On,
            ignoreOverlays = info.ignoreOverlays,
        }).ToArray();

        /// <summary>The default skin first, then the League skins built from the embedded files.</summary>
        private static void CreateSkins(GameObject model, SkinnedMeshRenderer renderer, CharacterModel characterModel, GameObject displayModel)
        {
            // The default skin is index 0, with no replacements, and shows the base renderer
            // infos; the League skins follow from index 1.
            List<SkinDef> skins = new List<SkinDef>
            {
                Skins.CreateSkinDef(new Skins.SkinDefInfo
                {
                    Name = "SettDefault",
                    NameToken = SettTokens.prefix + "DEFAULT_SKIN_NAME",
                    RootObject = model,
                    BaseSkins = new SkinDef[0],
                    MinionSkinReplacements = new SkinDef.MinionSkinReplacement[0],
                    ProjectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0],
                    GameObjectActivations = new SkinDef.GameObjectActivation[0],
                    MeshReplacements = new SkinDef.MeshReplacement[0],
                    RendererInfos = characterModel.baseRendererInfos,
                })
            };
            List<BuiltLeagueSkin> leagueSkins = LeagueSkinBuilder.BuildAll(model, renderer, characterModel, displayModel);
            LeagueSkinBuilder.AddSkins(skins, leagueSkins, model, renderer, characterModel);
            // Each controller gets its own array, with the same SkinDef objects in the same order.
            model.GetComponent<ModelSkinController>().skins = skins.ToArray();
            displayModel.GetComponent<ModelSkinController>().skins = skins.ToArray();
        }
    }
}
