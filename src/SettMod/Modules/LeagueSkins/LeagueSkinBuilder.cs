/*
 * Builds League skin meshes into extra skinned renderers on Sett's body rig and registers one skin
 * for each definition that builds. BuildAll loads the base League skeleton once and prepares base
 * body weights. It then calls Build for each catalog definition. Build maps every skin joint onto
 * a rig bone through a matrix, and BuildPartMesh bakes each part's vertices into renderer space
 * with up to four bone weights, moving and smoothing weights from the base body where needed.
 * AddSkins must run after BuildAll, because it reads the built parts and the renderer infos that
 * BuildAll enlarged.
 */
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace SettMod.Modules.LeagueSkins
{
    /// <summary>
    /// Static because the base skeleton is cached across calls; every other piece of state is local
    /// to a single build.
    /// </summary>
    internal static class LeagueSkinBuilder
    {
        /// <summary>League mesh units per model unit.</summary>
        internal const float LeagueUnitScale = 0.01f;
        /// <summary>
        /// Folder and file names passed to LeagueResources.Load for the base skeleton, which is the
        /// League rest pose the body rig was made from.
        /// </summary>
        internal const string BaseFolder = "Base";
        internal const string BaseSkeletonFile = "sett.skl";
        internal const string BaseMeshFile = "sett.skn";

        /// <summary>
        /// League's animated parts are not bones of the rig (coat tails, fur, ...), so without weighting they render with no influence at all,
        /// collapsed to a point. Give every vertex without one the weighting of the nearest vertex of the base model body.
        /// </summary>
        internal const bool TransferExtraBoneWeights = true;
        /// <summary>
        /// Number of nearest base vertices whose weights are blended for a transferred vertex; each
        /// one's share is by inverse distance.
        /// </summary>
        internal const int TransferNeighbors = 8;
        /// <summary>
        /// Number of smoothing passes over mesh neighbours after a transfer; more passes spread a
        /// vertex's weights further across the surface.
        /// </summary>
        internal const int TransferSmoothIterations = 4;

        /// <summary>League does not deform the legs from bones of the rig, so the legs always follow the hips instead of what the skin moved.</summary>
        internal const bool TransferLegsToHips = true;

        /// <summary>Used when neither the skin nor the model has the bone.</summary>
        internal const string FallbackBone = "Root";

        /// <summary>League meshes are wound the wrong way round relative to Unity's.</summary>
        internal const bool ReverseWinding = true;

        /// <summary>
        /// Player bodies only get a joint at a bone's position, not its orientation, so Unity keeps using the body's own rotation for every child. League's ponytail hangs off the head
        /// and the hips between legs spread 60 degrees apart, so both end up in the wrong place. Rebind a part's bind pose with the skin's own rotation when the two differ this much.
        /// </summary>
        internal const float MaxRotationRebind = 30f;

        /// <summary>Parts that share the base model's meshes and textures and are already in the game.</summary>
        internal static readonly string[] BaseExcludedParts = { "Joke", "Wolverine" };

        /// <summary>
        /// Bones of the body's rig that belong to the base model's own design and must not be used as targets for weights the skin has none of.
        /// The base model's coat tails, fur and attached items in particular only fit the base model's broad shape, and collapse when a long skin vertex is weighted to one.
        /// </summary>
        internal static readonly string[] TransferIgnoredBoneKeywords = { "Coattail", "Fur", "Emblem", "Tassle", "Jet", "Armor", "Photo", "Buffbone", "Vfx" };

        /// <summary>
        /// Read once on the first BuildAll and kept for later calls. It stays null if the embedded
        /// file is missing, so each later call tries the load again.
        /// </summary>
        private static LeagueSkeleton baseSkeleton;

        /// <summary>
        /// Returns an empty list when the body model, renderer or character model is missing. Only
        /// definitions that load and build without throwing are returned.
        /// </summary>
        internal static List<BuiltLeagueSkin> BuildAll(GameObject bodyModel, SkinnedMeshRenderer bodyRenderer, CharacterModel characterModel, GameObject displayModel)
        {
            List<BuiltLeagueSkin> skins = new List<BuiltLeagueSkin>();
            if (!bodyModel || !bodyRenderer || !characterModel) return skins;

            // The cache check means the skeleton bytes are parsed at most once per session, even
            // when several body models are built.
            if (baseSkeleton == null)
            {
                byte[] data = LeagueResources.Load(BaseFolder, BaseSkeletonFile);
                if (data == null)
                {
                    Debug.LogError("[Sett LeagueSkins] Missing embedded base skeleton " + BaseFolder + "/" + BaseSkeletonFile);
                    return skins;
                }
                baseSkeleton = LeagueSkeleton.Read(data);
            }

            BaseWeightSource weightSource = null;
            // If preparing base weights throws, weightSource stays null. Building still goes on,
            // but no part gets weights transferred.
            try { weightSource = BaseWeightSource.Create(baseSkeleton, bodyModel, bodyRenderer); }
            catch (Exception e) { Debug.LogError("[Sett LeagueSkins] Could not prepare base weights: " + e); }

            // The first existing renderer's default material is the template that every new skin
            // material is cloned from. With no renderer infos, GetMaterial falls back to
            // Assets.hotpoo.
            Material template = characterModel.baseRendererInfos.Length > 0 ? characterModel.baseRendererInfos[0].defaultMaterial : null;
            // Build appends one entry per created part to this list, which is written back to the
            // character model once the loop ends.
            List<CharacterModel.RendererInfo> rendererInfos = characterModel.baseRendererInfos.ToList();
            foreach (LeagueSkinDefinition definition in LeagueSkinCatalog.definitions)
            {
                // Each definition is isolated, so one bad skin is logged and skipped without
                // stopping the rest.
                try
                {
                    BuiltLeagueSkin built = Build(definition, bodyModel, bodyRenderer, template, displayModel, rendererInfos, weightSource);
                    if (built != null) skins.Add(built);
                }
                catch (Exception e)
                {
                    Debug.LogError("[Sett LeagueSkins] Failed to build " + definition.folder + ": " + e);
                }
            }
            // The model's renderer infos now include every League part. AddSkins copies this
            // enlarged array into each new skin.
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            return skins;
        }

        /// <summary>
        /// Call after BuildAll. Existing skins get the body renderer turned on and every League
        /// part turned off. Each League skin gets the body renderer turned off and only its own
        /// parts turned on, so exactly one look is visible at a time.
        /// </summary>
        internal static void AddSkins(List<SkinDef> skins, List<BuiltLeagueSkin> leagueSkins, GameObject bodyModel, SkinnedMeshRenderer bodyRenderer, CharacterModel characterModel)
        {
            if (leagueSkins.Count == 0) return;

            // Every part from every built skin, so each skin can name the full set and switch off
            // the parts that belong to other skins.
            List<GameObject> allParts = leagueSkins.SelectMany(s => s.parts).ToList();
            foreach (SkinDef skin in skins)
            {
                // Extends the skin's current activations rather than replacing them; a null array
                // is treated as empty.
                List<SkinDef.GameObjectActivation> acts = (skin.gameObjectActivations ?? new SkinDef.GameObjectActivation[0]).ToList();
                acts.Add(new SkinDef.GameObjectActivation { gameObject = bodyRenderer.gameObject, shouldActivate = true });
                foreach (GameObject part in allParts) acts.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = false });
                skin.gameObjectActivations = acts.ToArray();
            }

            // League skins with no icon of their own reuse the first existing skin's icon, or null
            // when there are no skins.
            Sprite defaultIcon = skins.Count > 0 ? skins[0].icon : null;
            // New skin defs are appended only after the loop over existing skins has finished, so
            // the League skins never receive the body-renderer activation added above.
            foreach (BuiltLeagueSkin built in leagueSkins)
            {
                LanguageAPI.Add(built.definition.nameToken, "<color=#ffa700>" + built.definition.displayName + "</color>");
                List<SkinDef.GameObjectActivation> acts = new List<SkinDef.GameObjectActivation>();
                acts.Add(new SkinDef.GameObjectActivation { gameObject = bodyRenderer.gameObject, shouldActivate = false });
                // A part is switched on only if it belongs to this built skin. For example, with
                // skins A and B of two parts each, skin A turns its own two parts on and B's two
                // parts off.
                foreach (GameObject part in allParts) acts.Add(new SkinDef.GameObjectActivation { gameObject = part, shouldActivate = built.parts.Contains(part) });

                // Each skin gets its own copy of the renderer infos, so later changes to one
                // skin's array don't reach the model or the other skins.
                CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[characterModel.baseRendererInfos.Length];
                characterModel.baseRendererInfos.CopyTo(rendererInfos, 0);

                Skins.SkinDefInfo info = new Skins.SkinDefInfo
                {
                    Name = built.definition.nameToken,
                    NameToken = built.definition.nameToken,
                    Icon = built.icon ? built.icon : defaultIcon,
                    UnlockableDef = null,
                    RootObject = bodyModel,
                    BaseSkins = new SkinDef[0],
                    MinionSkinReplacements = new SkinDef.MinionSkinReplacement[0],
                    ProjectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0],
                    GameObjectActivations = acts.ToArray(),
                    MeshReplacements = new SkinDef.MeshReplacement[0],
                    RendererInfos = rendererInfos,
                };
                skins.Add(Skins.CreateSkinDef(info));
            }
        }

        /// <summary>
        /// Maps transform names to transforms, inactive ones included. When two transforms share a
        /// name, the first one in GetComponentsInChildren order wins and the rest are ignored.
        /// </summary>
        private static Dictionary<string, Transform> CollectBones(GameObject root)
        {
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (!bones.ContainsKey(t.name)) bones.Add(t.name, t);
            }
            return bones;
        }

        /// <summary>
        /// Builds a slash-separated path of names from just below root down to target. For example,
        /// root → Armature → Mesh gives "Armature/Mesh". The walk stops at root or at the top of
        /// the hierarchy.
        /// </summary>
        private static string PathFrom(Transform root, Transform target)
        {
            List<string> names = new List<string>();
            for (Transform t = target; t && t != root; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        /// <summary>
        /// Matrices apply right to left: League units are first scaled by 0.01, then placed into
        /// world space by the body model's transform, then brought into the body renderer's local
        /// space. For example, a League point at (100, 0, 0) becomes (1, 0, 0) in model space
        /// before the last two steps.
        /// </summary>
        internal static Matrix4x4 LeagueToRenderer(GameObject bodyModel, SkinnedMeshRenderer bodyRenderer)
        {
            return bodyRenderer.transform.worldToLocalMatrix * bodyModel.transform.localToWorldMatrix * Matrix4x4.Scale(Vector3.one * LeagueUnitScale);
        }

        /// <summary>
        /// Exposes the name-to-bone map so other code gets the same first-name-wins lookup.
        /// </summary>
        internal static Dictionary<string, Transform> Bones(GameObject root) => CollectBones(root);

        /// <summary>
        /// Returns null when the mesh or skeleton is missing. Otherwise each part that isn't hidden
        /// becomes an inactive renderer beside the body renderer, and its renderer info is appended
        /// to rendererInfos.
        /// </summary>
        private static BuiltLeagueSkin Build(LeagueSkinDefinition definition, GameObject bodyModel, SkinnedMeshRenderer bodyRenderer, Material template, GameObject displayModel, List<CharacterModel.RendererInfo> rendererInfos, BaseWeightSource weightSource)
        {
            byte[] meshData = LeagueResources.Load(definition.folder, definition.meshFile);
            byte[] skeletonData = LeagueResources.Load(definition.folder, definition.skeletonFile);
            if (meshData == null || skeletonData == null)
            {
                Debug.LogError("[Sett LeagueSkins] Missing embedded mesh or skeleton for " + definition.folder);
                return null;
            }

            LeagueMesh mesh = LeagueMesh.Read(meshData);
            LeagueSkeleton skeleton = LeagueSkeleton.Read(skeletonData);
            Dictionary<string, Transform> bodyBones = CollectBones(bodyModel);
            Transform rendererTransform = bodyRenderer.transform;

            Matrix4x4 leagueToRenderer = LeagueToRenderer(bodyModel, bodyRenderer);

            // Maps each body bone to its bind pose, so skin parts reuse the body's own bind poses
            // and deform exactly as the body does. A bone listed twice keeps its first pose.
            Dictionary<Transform, Matrix4x4> baseBindposes = new Dictionary<Transform, Matrix4x4>();
            Transform[] baseBones = bodyRenderer.bones;
            Matrix4x4[] baseBindPoses = bodyRenderer.sharedMesh ? bodyRenderer.sharedMesh.bindposes : new Matrix4x4[0];
            for (int i = 0; i < baseBones.Length && i < baseBindPoses.Length; i++)
            {
                if (baseBones[i] && !baseBindposes.ContainsKey(baseBones[i])) baseBindposes.Add(baseBones[i], baseBindPoses[i]);
            }

            // Logs a warning if the skin would land away from the rig; it changes nothing.
            CheckAlignment(definition, bodyBones, baseBindposes, rendererTransform, leagueToRenderer);

            // Joints with no mapped ancestor fall back to the rig's "Root" bone, or to the
            // renderer's root bone when the rig has none.
            Transform fallbackBone = bodyBones.TryGetValue(FallbackBone, out Transform fallback) ? fallback : bodyRenderer.rootBone;

            int jointCount = skeleton.names.Length;
            Transform[] jointTargets = new Transform[jointCount];
            Matrix4x4[] jointMatrices = new Matrix4x4[jointCount];
            bool[] jointIsExtra = new bool[jointCount];
            // For each skin joint this fills three parallel arrays: the rig bone it follows, the
            // matrix taking its rest-space vertices into renderer space, and whether its weights
            // may be transferred from the base body.
            for (int j = 0; j < jointCount; j++)
            {
                // Bones the skin has but Sett does not, going towards the root until one of them is a bone Sett has.
                int ancestor = j;
                while (ancestor >= 0 && (!baseSkeleton.index.ContainsKey(skeleton.names[ancestor]) || !bodyBones.ContainsKey(skeleton.names[ancestor]))) ancestor = skeleton.parents[ancestor];
                // A joint counts as extra when it had to climb to an ancestor. For example, a coat
                // tail joint whose parent is the spine follows the spine bone and is marked extra.
                jointIsExtra[j] = ancestor != j;
                if (ancestor >= 0)
                {
                    string target = skeleton.names[ancestor];
                    Matrix4x4 baseRest = baseSkeleton.rest[baseSkeleton.index[target]];
                    Matrix4x4 skinRest = skeleton.rest[ancestor];
                    jointTargets[j] = bodyBones[target];
                    // When the skin's rest rotation differs from the base rest by more than
                    // MaxRotationRebind degrees, only the position difference is applied. The skin
                    // keeps its own orientation, and the joint is marked extra so the base body
                    // weights take over.
                    if (Quaternion.Angle(baseRest.rotation, skinRest.rotation) > MaxRotationRebind)
                    {
                        // Offset between the base and skin joint positions in League units, read
                        // from each rest matrix's translation column.
                        Vector3 along = (Vector3)baseRest.GetColumn(3) - (Vector3)skinRest.GetColumn(3);
                        jointMatrices[j] = leagueToRenderer * Matrix4x4.Translate(along);
                        jointIsExtra[j] = true;
                    }
                    else
                    {
                        // Undoes the skin joint's rest transform, reapplies the base rest of the
                        // same bone, then converts to renderer space. This puts the vertex where
                        // the base bind poses expect it.
                        jointMatrices[j] = leagueToRenderer * baseRest * skinRest.inverse;
                    }
                }
                else
                {
                    // With no mapped ancestor at all, vertices are only converted to renderer
                    // space and follow the fallback bone.
                    jointTargets[j] = fallbackBone;
                    jointMatrices[j] = leagueToRenderer;
                }
            }

            BuiltLeagueSkin built = new BuiltLeagueSkin { definition = definition };

            byte[] iconData = string.IsNullOrEmpty(definition.iconTexture) ? null : LeagueResources.Load(definition.folder, definition.iconTexture);
            if (iconData != null) built.icon = LeagueTextures.LoadIcon(iconData, definition.nameToken + "_Icon");

            Dictionary<string, Material> materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
            // Part names are compared case-insensitively, both for hiding parts and for the
            // texture lookup cache.
            HashSet<string> hiddenParts = new HashSet<string>(definition.hiddenParts, StringComparer.OrdinalIgnoreCase);

            Transform displayTransform = null;
            Dictionary<string, Transform> displayBones = null;
            if (displayModel)
            {
                // Finds the display model's counterpart of the body renderer by following the same
                // relative path, so display parts are placed the same way as the body ones.
                displayTransform = displayModel.transform.Find(PathFrom(bodyModel.transform, rendererTransform));
                displayBones = CollectBones(displayModel);
            }

            foreach (LeagueMeshPart part in mesh.parts)
            {
                // Hidden parts are skipped before any mesh or material is built for them.
                if (hiddenParts.Contains(part.name)) continue;

                List<Transform> bones = new List<Transform>();
                // BuildPartMesh fills bones with the rig bones this part uses, in the order their
                // indices appear in the mesh's bone weights.
                Mesh unityMesh = BuildPartMesh(definition, part, mesh, skeleton, jointTargets, jointMatrices, jointIsExtra, weightSource, bones);

                Matrix4x4[] bindposes = new Matrix4x4[bones.Count];
                // A bone missing from the body's bind poses gets one computed from its current
                // pose, so its pose at this moment becomes its rest.
                for (int i = 0; i < bones.Count; i++) bindposes[i] = baseBindposes.TryGetValue(bones[i], out Matrix4x4 pose) ? pose : bones[i].worldToLocalMatrix * rendererTransform.localToWorldMatrix;
                unityMesh.bindposes = bindposes;

                Material material = GetMaterial(definition, part.name, template, materials);
                string objectName = "LeagueSkin_" + definition.folder + "_" + part.name;
                // Each part takes the body renderer's root bone and local bounds, so culling
                // treats it like the body.
                GameObject newPart = CreatePart(objectName, rendererTransform, unityMesh, material, bones.ToArray(), bodyRenderer.rootBone, bodyRenderer.localBounds);
                built.parts.Add(newPart);
                // Shadows are on, and the part stays visible on death.
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = newPart.GetComponent<SkinnedMeshRenderer>(),
                    defaultMaterial = material,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false,
                });

                // Duplicate onto the display model so the skin shows there too.
                if (displayTransform && displayBones != null)
                {
                    // Display bones are matched by name; a bone with no match becomes null in the
                    // display renderer's bone array.
                    Transform[] displayThis = bones.Select(b => displayBones.TryGetValue(b.name, out Transform match) ? match : null).ToArray();
                    Transform displayRoot = bodyRenderer.rootBone && displayBones.TryGetValue(bodyRenderer.rootBone.name, out Transform matchedRoot) ? matchedRoot : null;
                    // The display copy shares the mesh and material but isn't added to built.parts
                    // or the renderer infos, so skin activations don't switch it.
                    CreatePart(objectName, displayTransform, unityMesh, material, displayThis, displayRoot, bodyRenderer.localBounds);
                }
            }

            Debug.Log("[Sett LeagueSkins] Built " + definition.folder + " with " + built.parts.Count + " parts");
            return built;
        }

        /// <summary>
        /// Compares where the base skeleton places R_Hand after leagueToRenderer with where the
        /// body rig places it. It returns quietly if either side lacks R_Hand.
        /// </summary>
        private static void CheckAlignment(LeagueSkinDefinition definition, Dictionary<string, Transform> bodyBones, Dictionary<Transform, Matrix4x4> baseBindposes, Transform rendererTransform, Matrix4x4 leagueToRenderer)
        {
            if (!bodyBones.TryGetValue("R_Hand", out Transform hand) || !baseSkeleton.index.ContainsKey("R_Hand")) return;

            Vector3 predicted = (leagueToRenderer * baseSkeleton.rest[baseSkeleton.index["R_Hand"]]).GetColumn(3);
            // The inverse of a bind pose maps bone space to renderer space, so its translation
            // column is the bone's position at bind time. Without a bind pose, the hand's current
            // position is used.
            Vector3 actual = baseBindposes.TryGetValue(hand, out Matrix4x4 pose) ? (Vector3)pose.inverse.GetColumn(3) : rendererTransform.InverseTransformPoint(hand.position);
            float error = Vector3.Distance(predicted, actual);
            // Warns past 0.05 renderer units; for example, a predicted (0.30, 1.10, 0) against an
            // actual (0.30, 1.00, 0) is 0.1 off and logs.
            if (error > 0.05f) Debug.LogWarning("[Sett LeagueSkins] " + definition.folder + ": League skeleton does not line up with Sett's rig (R_Hand off by " + error + "). predicted " + predicted + " actual " + actual);
        }

        /// <summary>
        /// Produces one Unity mesh for a part. Vertices are deduplicated from the part's index
        /// range, moved into renderer space through the joint matrices, and weighted to at most
        /// four rig bones. Those bones are appended to the caller's list.
        /// </summary>
        private static Mesh BuildPartMesh(LeagueSkinDefinition definition, LeagueMeshPart part, LeagueMesh mesh, LeagueSkeleton skeleton, Transform[] jointTargets, Matrix4x4[] jointMatrices, bool[] jointIsExtra, BaseWeightSource weightSource, List<Transform> bones)
        {
            Dictionary<Transform, int> boneIndex = new Dictionary<Transform, int>();
            Dictionary<int, int> vertexIndex = new Dictionary<int, int>();
            List<int> meshVertices = new List<int>();

            // Part indices may be global to the whole mesh or local to the part. Both checks run
            // over every index before any is used.
            bool rebase = false;
            bool globalOk = true, localOk = true;
            for (int i = 0; i < part.indexCount; i++)
            {
                int globalIndex = mesh.indices[part.indexStart + i];
                if (globalIndex < part.vertexStart || globalIndex >= part.vertexStart + part.vertexCount) globalOk = false;
                if (globalIndex >= part.vertexCount) localOk = false;
            }

            // Rebase only when the indices are not all global but do all fit as local ones. For
            // example, with vertexStart 1000 and vertexCount 500, index 12 fails the global check
            // and passes the local one, so it becomes 1012.
            if (!globalOk && localOk) rebase = true;

            int[] triangles = new int[part.indexCount];
            for (int i = 0; i < part.indexCount; i++)
            {
                // vertexIndex maps a global vertex to its first local slot, so a vertex shared by
                // several triangles is copied once.
                int globalIndex = mesh.indices[part.indexStart + i] + (rebase ? part.vertexStart : 0);
                if (!vertexIndex.TryGetValue(globalIndex, out int local))
                {
                    local = meshVertices.Count;
                    meshVertices.Add(globalIndex);
                    vertexIndex[globalIndex] = local;
                }
                triangles[i] = local;
            }

            int vertexCount = meshVertices.Count;

            // Parts listed as rigid in the definition never get weights transferred; neither does
            // anything when there is no weight source.
            bool transferWeights = weightSource != null && Array.IndexOf(definition.rigidParts, part.name) < 0;
            if (transferWeights)
            {
                // A part weighted only to extra joints that all map onto a single bone stays rigid on that bone.
                bool wholly = true;
                var bonesUsed = new HashSet<Transform>();
                foreach (int m in meshVertices)
                    for (int k = 0; k < 4 && wholly; k++)
                    {
                        // Same weight lookup as the main vertex loop: zero weights and
                        // out-of-range influences or joints are skipped.
                        if (mesh.weights[m * 4 + k] <= 0f) continue;
                        int i = mesh.boneIndices[m * 4 + k];
                        if (i >= skeleton.influences.Length) continue;
                        int joint = skeleton.influences[i];
                        if (joint >= jointIsExtra.Length) continue;
                        if (!jointIsExtra[joint]) wholly = false;
                        else bonesUsed.Add(jointTargets[joint]);
                    }
                // Transfer is dropped when every weight goes to extra joints and they all follow
                // one bone or none, so the part moves rigidly with that bone.
                if (wholly && bonesUsed.Count <= 1) transferWeights = false;
            }

            Vector3[] positions = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] boneWeights = new BoneWeight[vertexCount];
            Dictionary<Transform, float>[] vertexWeights = new Dictionary<Transform, float>[vertexCount];
            bool[] transfer = new bool[vertexCount];
            bool anyTransferred = false;

            // Each vertex is the weight-averaged result of its joints' matrices applied to its
            // rest position. For example, weights 0.75 and 0.25 give 0.75·A(p) + 0.25·B(p).
            for (int v = 0; v < vertexCount; v++)
            {
                int globalIndex = meshVertices[v];
                Vector3 restPosition = mesh.positions[globalIndex];
                Vector3 restNormal = mesh.normals[globalIndex];

                Vector3 position = Vector3.zero;
                Vector3 normal = Vector3.zero;
                float totalWeight = 0f;
                float extraWeight = 0f;
                Dictionary<Transform, float> weights = new Dictionary<Transform, float>();

                for (int i = 0; i < 4; i++)
                {
                    float weight = mesh.weights[globalIndex * 4 + i];
                    if (weight <= 0f) continue;

                    int influence = mesh.boneIndices[globalIndex * 4 + i];
                    // Influence indices go through the skeleton's influence table to reach a
                    // joint; out-of-range entries are dropped instead of throwing.
                    if (influence >= skeleton.influences.Length) continue;

                    int joint = skeleton.influences[influence];
                    if (joint >= jointMatrices.Length) continue;

                    Matrix4x4 matrix = jointMatrices[joint];
                    position += weight * matrix.MultiplyPoint3x4(restPosition);
                    normal += weight * matrix.MultiplyVector(restNormal);
                    totalWeight += weight;

                    // When transfer is on, an extra joint's weight is pooled for redistribution;
                    // otherwise it is added to the joint's target bone.
                    if (jointIsExtra[joint] && transferWeights) extraWeight += weight;
                    else AddWeight(weights, jointTargets[joint], weight);
                }

                // A vertex with no usable weight is placed by joint 0 alone and follows joint 0's
                // target.
                if (totalWeight <= 0f)
                {
                    position = jointMatrices[0].MultiplyPoint3x4(restPosition);
                    normal = jointMatrices[0].MultiplyVector(restNormal);
                    totalWeight = 1f;
                    AddWeight(weights, jointTargets[0], 1f);
                }

                // Dividing by totalWeight handles weights that don't sum to one, for example 0.4 +
                // 0.4 is averaged as if each were 0.5.
                Vector3 finalPosition = position / totalWeight;
                if (extraWeight > 0f)
                {
                    // The pooled extra weight is shared among the nearest base vertices by inverse
                    // distance. For example, extraWeight 0.5 with neighbours at 0.1 and 0.3 gives
                    // inverses 10 and 3.33, so the shares are 0.375 and 0.125. minDistance keeps a
                    // very close neighbour from dominating.
                    List<KeyValuePair<int, float>> neighbours = weightSource.Nearest(finalPosition, TransferNeighbors);
                    float inverseTotal = 0f;
                    foreach (KeyValuePair<int, float> neighbour in neighbours) inverseTotal += 1f / Mathf.Max(neighbour.Value, weightSource.minDistance);
                    foreach (KeyValuePair<int, float> neighbour in neighbours)
                    {
                        float share = extraWeight * (1f / Mathf.Max(neighbour.Value, weightSource.minDistance)) / inverseTotal;
                        for (int i = 0; i < 4; i++)
                        {
                            // Base weights are stored four per base vertex; each share is split
                            // across that vertex's own bones in proportion to their weights.
                            Transform bone = weightSource.bones[neighbour.Key * 4 + i];
                            float weight = weightSource.weights[neighbour.Key * 4 + i];
                            if (bone && weight > 0f) AddWeight(weights, bone, share * weight);
                        }
                    }
                    // Only vertices that found neighbours are smoothed later. If none were found,
                    // the pooled weight is dropped.
                    if (neighbours.Count > 0)
                    {
                        transfer[v] = true;
                        anyTransferred = true;
                    }
                }

                // A vertex left with no bone at all follows joint 0's target with full weight.
                if (weights.Count == 0) AddWeight(weights, jointTargets[0], 1f);

                vertexWeights[v] = weights;
                positions[v] = finalPosition;
                normals[v] = normal.normalized;
                uvs[v] = mesh.uvs[globalIndex];
            }

            // Smoothing runs only when some vertex in this part received transferred weights.
            if (anyTransferred)
            {
                // Adjacency is built from triangle edges with duplicates removed; it is built
                // before winding is reversed, which doesn't change edges.
                List<int>[] neighbourIndices = new List<int>[vertexCount];
                for (int i = 0; i < vertexCount; i++) neighbourIndices[i] = new List<int>();
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int a = triangles[t + k], b = triangles[t + (k + 1) % 3];
                        if (!neighbourIndices[a].Contains(b)) neighbourIndices[a].Add(b);
                        if (!neighbourIndices[b].Contains(a)) neighbourIndices[b].Add(a);
                    }

                for (int pass = 0; pass < TransferSmoothIterations; pass++)
                {
                    // Read everything before writing anything, so the result does not depend on the order the vertices are processed in.
                    Dictionary<Transform, float>[] next = new Dictionary<Transform, float>[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        // Only transferred vertices change, but their untransferred neighbours
                        // still add to the blend.
                        if (!transfer[v]) continue;

                        // Own weights plus the sum of every neighbour's weights, normalised to
                        // one. For example, {A:1} with two neighbours of {B:1} gives {A:1/3,
                        // B:2/3}.
                        Dictionary<Transform, float> blended = new Dictionary<Transform, float>(vertexWeights[v]);
                        foreach (int neighbour in neighbourIndices[v])
                            foreach (KeyValuePair<Transform, float> weight in vertexWeights[neighbour]) AddWeight(blended, weight.Key, weight.Value);

                        float total = blended.Values.Sum();
                        if (total > 0f) foreach (Transform bone in blended.Keys.ToList()) blended[bone] /= total;
                        next[v] = blended;
                    }

                    for (int v = 0; v < vertexCount; v++)
                        if (next[v] != null) vertexWeights[v] = next[v];
                }
            }

            // Keeps each vertex's four strongest bones, assigning mesh bone indices in the order
            // bones are first met across all vertices.
            int[] topIds = new int[4];
            float[] topWeights = new float[4];
            for (int v = 0; v < vertexCount; v++)
            {
                int used = 0;
                foreach (KeyValuePair<Transform, float> pair in vertexWeights[v].OrderByDescending(p => p.Value).Take(4))
                {
                    if (!boneIndex.TryGetValue(pair.Key, out int index))
                    {
                        index = bones.Count;
                        bones.Add(pair.Key);
                        boneIndex[pair.Key] = index;
                    }
                    topIds[used] = index;
                    topWeights[used] = pair.Value;
                    used++;
                }
                // ToBoneWeight renormalises the kept weights. For example, weights 0.4, 0.3, 0.2,
                // 0.06 and 0.04 keep the first four, which sum to 0.96, giving about 0.417, 0.313,
                // 0.208 and 0.063.
                boneWeights[v] = ToBoneWeight(topIds, topWeights, used);
            }

            // Swapping the second and third index of each triangle flips which side faces outward.
            if (ReverseWinding)
            {
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int swap = triangles[i + 1];
                    triangles[i + 1] = triangles[i + 2];
                    triangles[i + 2] = swap;
                }
            }

            Mesh unityMesh = new Mesh { name = "LeagueSkin_" + definition.folder + "_" + part.name };
            // Unity's default 16-bit index buffer tops out at 65535 vertices, so larger parts
            // switch to 32-bit indices.
            if (vertexCount > 65000) unityMesh.indexFormat = IndexFormat.UInt32;
            unityMesh.vertices = positions;
            unityMesh.normals = normals;
            unityMesh.uv = uvs;
            unityMesh.boneWeights = boneWeights;
            // Triangles are set after vertices because Unity checks indices against the current
            // vertex count.
            unityMesh.triangles = triangles;
            unityMesh.RecalculateBounds();
            return unityMesh;
        }

        private static void AddWeight(Dictionary<Transform, float> weights, Transform bone, float weight)
        {
            // A null or destroyed bone adds nothing, so missing targets never show up as weight
            // entries.
            if (!bone) return;
            weights.TryGetValue(bone, out float current);
            weights[bone] = current + weight;
        }

        /// <summary>
        /// Sorts the used slots by weight, highest first, and divides by their sum so the four
        /// weights add to one. With no positive total, the weights are left as they are.
        /// </summary>
        private static BoneWeight ToBoneWeight(int[] ids, float[] weights, int used)
        {
            int[] order = Enumerable.Range(0, used).OrderByDescending(i => weights[i]).ToArray();
            float total = 0f;
            foreach (int i in order) total += weights[i];
            if (total <= 0f) total = 1f;

            BoneWeight weight = new BoneWeight();
            if (order.Length > 0) { weight.boneIndex0 = ids[order[0]]; weight.weight0 = weights[order[0]] / total; }
            if (order.Length > 1) { weight.boneIndex1 = ids[order[1]]; weight.weight1 = weights[order[1]] / total; }
            if (order.Length > 2) { weight.boneIndex2 = ids[order[2]]; weight.weight2 = weights[order[2]] / total; }
            if (order.Length > 3) { weight.boneIndex3 = ids[order[3]]; weight.weight3 = weights[order[3]] / total; }
            return weight;
        }

        private static Material GetMaterial(LeagueSkinDefinition definition, string partName, Material template, Dictionary<string, Material> cache)
        {
            // The part's own texture is used if it has one, otherwise the definition's default.
            // Materials are cached per texture name, so parts sharing a texture share one
            // material.
            string textureName = definition.partTextures.TryGetValue(partName, out string partTexture) ? partTexture : definition.defaultTexture;
            if (cache.TryGetValue(textureName, out Material cached)) return cached;

            byte[] data = LeagueResources.Load(definition.folder, textureName);
            // A missing part texture falls back to the default texture, which may already be
            // cached.
            if (data == null && textureName != definition.defaultTexture)
            {
                Debug.LogWarning("[Sett LeagueSkins] Missing texture " + textureName + " for " + definition.folder + "/" + partName + ", using " + definition.defaultTexture);
                textureName = definition.defaultTexture;
                if (cache.TryGetValue(textureName, out cached)) return cached;
                data = LeagueResources.Load(definition.folder, textureName);
            }

            Texture2D texture = LeagueTextures.Load(data, textureName, out bool cutout);
            if (!texture) Debug.LogError("[Sett LeagueSkins] Could not load texture " + definition.folder + "/" + textureName);

            // Cloning the template keeps the body's shader and settings. The normal and emission
            // maps are then cleared and the tint set to white, so only the League texture shows.
            Material material = template ? new Material(template) : new Material(Assets.hotpoo);
            material.name = "LeagueSkin_" + definition.folder + "_" + Path.GetFileNameWithoutExtension(textureName);
            material.mainTexture = texture;
            if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", null);
            if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", null);
            if (material.HasProperty("_EmColor")) material.SetColor("_EmColor", Color.black);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // Cutout textures enable alpha cutout and set _Cull to 0, which in Unity's CullMode
            // turns culling off so both faces of thin cards render.
            if (cutout)
            {
                material.EnableKeyword("CUTOUT");
                if (material.HasProperty("_EnableCutout")) material.SetFloat("_EnableCutout", 1f);
                if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            }
            // Cached under the texture actually loaded; after a fallback, that is the default
            // texture's name.
            cache[textureName] = material;
            return material;
        }

        /// <summary>
        /// Places the new object beside the template transform with the same local transform and
        /// layer, so the same bone matrices deform it in the same space.
        /// </summary>
        private static GameObject CreatePart(string objectName, Transform template, Mesh mesh, Material material, Transform[] bones, Transform rootBone, Bounds localBounds)
        {
            GameObject partObject = new GameObject(objectName);
            partObject.transform.SetParent(template.parent, false);
            partObject.transform.localPosition = template.localPosition;
            partObject.transform.localRotation = template.localRotation;
            partObject.transform.localScale = template.localScale;
            partObject.layer = template.gameObject.layer;

            SkinnedMeshRenderer renderer = partObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.sharedMaterial = material;
            renderer.bones = bones;
            renderer.rootBone = rootBone;
            renderer.localBounds = localBounds;
            renderer.updateWhenOffscreen = false;
            // Parts start inactive; skin activations from AddSkins decide which ones are shown.
            partObject.SetActive(false);
            return partObject;
        }
    }
}
