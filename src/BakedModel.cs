/*
 * Reads a versioned binary model file and rebuilds it as a Unity GameObject hierarchy with skinned
 * meshes, materials, textures and a humanoid Avatar. Load reads the sections strictly in file
 * order: header and source check, nodes, humanoid bone map and muscle settings, textures,
 * materials, meshes, then a check that no bytes remain. Small helper readers validate every count,
 * index, string and float as it is read. Each Unity object created is tracked, so any failure
 * destroys the partial hierarchy and its assets and rethrows; only on success are the assets
 * handed to the caller's list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GalteVik
{
    internal static class BakedModel
    {
        /// <summary>
        /// Lowercase hex form of the 32 bytes that follow the header; any file whose bytes render
        /// to a different string is rejected before anything is built.
        /// </summary>
        private const string SourceHash = "083f76547201c3a30c8270a0d44c069c2201444408df3727e4ff9f60e11c6ad6";

        /// <summary>
        /// Each file material is a copy of gameMaterial with its own overrides. The created
        /// textures, materials, meshes and avatar are appended to resources only when loading
        /// succeeds; on failure they are destroyed instead. Returns the root GameObject holding the
        /// whole node tree.
        /// </summary>
        internal static GameObject Load(string path, Material gameMaterial, List<UnityEngine.Object> resources)
        {
            // Declared outside the try so the catch block can destroy whatever part of the
            // hierarchy already exists.
            GameObject root = null;
            var objects = new List<UnityEngine.Object>();
            try
            {
                using (var file = File.OpenRead(path))
                using (var reader = new BinaryReader(file, Encoding.UTF8))
                {
                    // The 8-byte header is the ASCII letters "OBLARIX" and one zero byte, followed by format
                    // version 1.
                    if (Encoding.ASCII.GetString(Bytes(reader, 8)) != "OBLARIX\0" || reader.ReadInt32() != 1)
                    {
                        throw new InvalidDataException("Unsupported Elranex model data.");
                    }
                    // BitConverter yields "0A-1B-..." with dashes and uppercase letters; stripping
                    // dashes and lowering case gives 64 hex characters comparable to SourceHash.
                    var source = BitConverter.ToString(Bytes(reader, 32)).Replace("-", "").ToLowerInvariant();
                    if (source != SourceHash)
                    {
                        throw new InvalidDataException("This model data belongs to a different source model.");
                    }

                    root = new GameObject("OblaRix cached template");
                    // Min and max are equal, so the file must hold exactly 126 nodes. The same
                    // exact-count pattern is used for human bones, textures, materials and meshes
                    // below.
                    int nodeCount = Count(reader, 126, 126);
                    var nodes = new Transform[nodeCount];
                    var parents = new int[nodeCount];
                    // Names must be unique, including against the root's own name, because
                    // HumanBone and SkeletonBone entries refer to transforms by name alone.
                    var names = new HashSet<string>(StringComparer.Ordinal) { root.name };
                    for (int i = 0; i < nodeCount; i++)
                    {
                        string name = Text(reader);
                        if (!names.Add(name)) throw new InvalidDataException("Duplicate model node name.");
                        nodes[i] = new GameObject(name).transform;
                        // Parenting to root before the parent index is validated means a node
                        // rejected just below is still under root, so destroying root in the catch
                        // removes it.
                        nodes[i].SetParent(root.transform, false);
                        parents[i] = reader.ReadInt32();
                        // A parent must be -1 (the root) or an earlier node, so node 0 can only
                        // have -1. For example, node 3 naming parent 5 is rejected, which lets the
                        // next line rely on nodes[parent] already existing.
                        if (parents[i] < -1 || parents[i] >= i) throw new InvalidDataException("Model nodes must be ordered before their children.");
                        nodes[i].SetParent(parents[i] < 0 ? root.transform : nodes[parents[i]], false);
                        nodes[i].localPosition = Vector3Value(reader);
                        // The quaternion is stored as x, y, z, w.
                        nodes[i].localRotation = new Quaternion(Float(reader), Float(reader), Float(reader), Float(reader));
                        nodes[i].localScale = Vector3Value(reader);
                    }

                    // HumanTrait.BoneName holds display names with spaces such as "Left Upper
                    // Leg"; removing spaces gives the enum name "LeftUpperLeg". The dictionary
                    // maps each enum value back to the display name that HumanBone.humanName
                    // requires.
                    var humanNames = HumanTrait.BoneName.ToDictionary(
                        name => (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), name.Replace(" ", "")),
                        name => name);
                    int humanCount = Count(reader, 51, 51);
                    var humanBones = new HumanBone[humanCount];
                    var humanNodes = new Dictionary<HumanBodyBones, Transform>();
                    for (int i = 0; i < humanCount; i++)
                    {
                        var bone = nodes[Index(reader, nodes.Length)];
                        // Enum.Parse throws on an unknown name, and humanNodes.Add throws on a
                        // repeated bone id; both exceptions still reach the cleanup in the catch
                        // block.
                        var id = (HumanBodyBones)Enum.Parse(typeof(HumanBodyBones), Text(reader));
                        humanNodes.Add(id, bone);
                        humanBones[i] = new HumanBone
                        {
                            boneName = bone.name,
                            humanName = humanNames[id],
                            limit = new HumanLimit { useDefaultValues = true }
                        };
                    }
                    var description = new HumanDescription
                    {
                        human = humanBones,
                        upperArmTwist = Float(reader),
                        lowerArmTwist = Float(reader),
                        upperLegTwist = Float(reader),
                        lowerLegTwist = Float(reader),
                        armStretch = Float(reader),
                        legStretch = Float(reader),
                        feetSpacing = Float(reader),
                        hasTranslationDoF = reader.ReadBoolean()
                    };

                    var textures = new Texture2D[Count(reader, 2, 2)];
                    for (int i = 0; i < textures.Length; i++)
                    {
                        string textureName = Text(reader);
                        int wrapU = reader.ReadInt32();
                        int wrapV = reader.ReadInt32();
                        int minFilter = reader.ReadInt32();
                        int magFilter = reader.ReadInt32();
                        // Each encoded image is capped at 64 MiB.
                        byte[] data = Bytes(reader, Count(reader, 1, 64 * 1024 * 1024));
                        // The 2x2 size is a placeholder that LoadImage replaces with the decoded
                        // image size; the texture has mipmaps and is treated as sRGB, not linear.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                        objects.Add(texture);
                        texture.name = textureName;
                        if (!ImageConversion.LoadImage(texture, data, false))
                        {
                            throw new InvalidDataException("Could not decode Elranex's texture " + textureName + ".");
                        }
                        texture.wrapModeU = Wrap(wrapU);
                        texture.wrapModeV = Wrap(wrapV);
                        // Min filter 9987 selects trilinear; 9728 for both filters selects point;
                        // any other combination falls back to bilinear.
                        texture.filterMode = minFilter == 9987 ? FilterMode.Trilinear :
                            magFilter == 9728 && minFilter == 9728 ? FilterMode.Point : FilterMode.Bilinear;
                        textures[i] = texture;
                    }

                    var materials = new Material[Count(reader, 3, 3)];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        string materialName = Text(reader);
                        var color = new Color(Float(reader), Float(reader), Float(reader), Float(reader));
                        int texture = reader.ReadInt32();
                        // -1 means the material has no texture, and Texture2D.whiteTexture is used
                        // so the base colour alone shows.
                        if (texture < -1 || texture >= textures.Length) throw new InvalidDataException("Invalid material texture.");
                        var scale = Vector2Value(reader);
                        var offset = Vector2Value(reader);
                        bool doubleSided = reader.ReadBoolean();
                        // Copying the template keeps its shader and other properties; the settings
                        // below then force a flat, non-metallic, non-emissive, opaque look with no
                        // normal or mask map.
                        var material = new Material(gameMaterial);
                        objects.Add(material);
                        material.name = materialName;
                        material.SetTexture("_BaseColorMap", texture < 0 ? Texture2D.whiteTexture : textures[texture]);
                        material.SetTextureScale("_BaseColorMap", scale);
                        material.SetTextureOffset("_BaseColorMap", offset);
                        material.SetColor("_BaseColor", color);
                        material.SetFloat("_Smoothness", 0f);
                        material.SetFloat("_Metallic", 0f);
                        material.SetFloat("_NormalScale", 0f);
                        material.SetTexture("_NormalMap", null);
                        material.SetTexture("_MaskMap", null);
                        material.SetColor("_EmissiveColor", Color.black);
                        material.SetFloat("_AlphaCutoffEnable", 0f);
                        material.DisableKeyword("_ALPHATEST_ON");
                        // Double-siding is applied only when the template's shader exposes the
                        // property; otherwise the flag is ignored.
                        if (doubleSided && material.HasProperty("_DoubleSidedEnable"))
                        {
                            material.SetFloat("_DoubleSidedEnable", 1f);
                            material.EnableKeyword("_DOUBLESIDED_ON");
                        }
                        materials[i] = material;
                    }

                    int meshCount = Count(reader, 2, 2);
                    for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                    {
                        var owner = nodes[Index(reader, nodes.Length)];
                        string meshName = Text(reader);
                        int vertexCount = Count(reader, 1, 100000);
                        var vertices = Vector3Array(reader, vertexCount);
                        var normals = Vector3Array(reader, vertexCount);
                        var uv = Vector2Array(reader, vertexCount);
                        var uv2 = Vector2Array(reader, vertexCount);
                        // Bone indices for all vertices come first, then all weights, matching the
                        // file layout rather than one record per vertex.
                        var weights = new BoneWeight[vertexCount];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            weights[i].boneIndex0 = reader.ReadInt32();
                            weights[i].boneIndex1 = reader.ReadInt32();
                            weights[i].boneIndex2 = reader.ReadInt32();
                            weights[i].boneIndex3 = reader.ReadInt32();
                        }
                        for (int i = 0; i < vertexCount; i++)
                        {
                            weights[i].weight0 = Float(reader);
                            weights[i].weight1 = Float(reader);
                            weights[i].weight2 = Float(reader);
                            weights[i].weight3 = Float(reader);
                        }
                        int boneCount = Count(reader, 1, 256);
                        var bones = new Transform[boneCount];
                        var bind = new Matrix4x4[boneCount];
                        for (int i = 0; i < boneCount; i++)
                        {
                            bones[i] = nodes[Index(reader, nodes.Length)];
                            var matrix = new Matrix4x4();
                            // Unity's Matrix4x4 single-index accessor is column-major, so the 16
                            // floats are read column by column.
                            for (int j = 0; j < 16; j++) matrix[j] = Float(reader);
                            bind[i] = matrix;
                        }
                        // Each index must fall inside this mesh's own bone list, weights must be
                        // non-negative, and they must sum to 1 within 0.001. For example, 0.5,
                        // 0.3, 0.2, 0 passes, while 0.5, 0.5, 0.1, 0 sums to 1.1 and fails.
                        for (int i = 0; i < vertexCount; i++)
                        {
                            var weight = weights[i];
                            if (weight.boneIndex0 < 0 || weight.boneIndex0 >= boneCount ||
                                weight.boneIndex1 < 0 || weight.boneIndex1 >= boneCount ||
                                weight.boneIndex2 < 0 || weight.boneIndex2 >= boneCount ||
                                weight.boneIndex3 < 0 || weight.boneIndex3 >= boneCount ||
                                weight.weight0 < 0 || weight.weight1 < 0 || weight.weight2 < 0 || weight.weight3 < 0 ||
                                Math.Abs(weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3 - 1f) > 0.001f)
                            {
                                throw new InvalidDataException("Invalid skin weights.");
                            }
                        }

                        var mesh = new Mesh();
                        objects.Add(mesh);
                        mesh.name = meshName;
                        // Vertex counts go up to 100000, so a mesh with, say, 70000 vertices needs
                        // 32-bit indices; 16-bit indices cover at most 65535.
                        mesh.indexFormat = vertexCount > ushort.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                        mesh.vertices = vertices;
                        mesh.normals = normals;
                        mesh.uv = uv;
                        mesh.uv2 = uv2;
                        mesh.boneWeights = weights;
                        mesh.bindposes = bind;
                        int subMeshCount = Count(reader, 1, 16);
                        mesh.subMeshCount = subMeshCount;
                        var subMeshMaterials = new Material[subMeshCount];
                        for (int i = 0; i < subMeshCount; i++)
                        {
                            subMeshMaterials[i] = materials[Index(reader, materials.Length)];
                            int indexCount = Count(reader, 3, 1000000);
                            // The minimum of 3 and the multiple-of-3 check together require whole
                            // triangles; a count of 4 is rejected.
                            if (indexCount % 3 != 0) throw new InvalidDataException("Invalid triangle count.");
                            var indices = new int[indexCount];
                            for (int j = 0; j < indexCount; j++) indices[j] = Index(reader, vertexCount);
                            // Bounds are not computed per submesh here because RecalculateBounds
                            // runs once after all geometry is set.
                            mesh.SetTriangles(indices, i, false);
                        }
                        int shapeCount = Count(reader, 0, 256);
                        var weightsByShape = new float[shapeCount];
                        for (int i = 0; i < shapeCount; i++)
                        {
                            string shapeName = Text(reader);
                            // Each shape gets a single frame at weight 100, so a stored fraction
                            // becomes a percentage. For example, 0.25 becomes a renderer weight of
                            // 25.
                            weightsByShape[i] = Float(reader) * 100f;
                            var deltaVertices = Vector3Array(reader, vertexCount);
                            var deltaNormals = Vector3Array(reader, vertexCount);
                            mesh.AddBlendShapeFrame(shapeName, 100f, deltaVertices, deltaNormals, null);
                        }
                        mesh.RecalculateBounds();
                        // Tangents are derived from the normals and UVs already assigned, since
                        // the file stores none.
                        mesh.RecalculateTangents();

                        var renderer = owner.gameObject.AddComponent<SkinnedMeshRenderer>();
                        // The renderer is left disabled here, as is the Animator below; nothing in
                        // this method enables either.
                        renderer.enabled = false;
                        renderer.bones = bones;
                        renderer.sharedMesh = mesh;
                        // The first listed bone is the space in which localBounds is computed at
                        // the end of Load.
                        renderer.rootBone = bones[0];
                        renderer.sharedMaterials = subMeshMaterials;
                        renderer.quality = SkinQuality.Bone4;
                        renderer.updateWhenOffscreen = true;
                        for (int i = 0; i < shapeCount; i++)
                        {
                            renderer.SetBlendShapeWeight(i, weightsByShape[i]);
                        }
                    }

                    // The reads must consume the file exactly; extra bytes mean the layout does
                    // not match what was parsed.
                    if (file.Position != file.Length) throw new InvalidDataException("Unexpected trailing model data.");

                    // Includes root itself, so the skeleton description and the pose snapshot
                    // cover every transform in the tree.
                    var allNodes = root.GetComponentsInChildren<Transform>(true);
                    // The local pose is captured before the avatar is built, so it can be restored
                    // after the Animator is set up, undoing any transform changes made in between.
                    var positions = allNodes.Select(t => t.localPosition).ToArray();
                    var rotations = allNodes.Select(t => t.localRotation).ToArray();
                    var scales = allNodes.Select(t => t.localScale).ToArray();
                    description.skeleton = allNodes.Select(t => new SkeletonBone
                    {
                        name = t.name,
                        position = t.localPosition,
                        rotation = t.localRotation,
                        scale = t.localScale
                    }).ToArray();
                    Avatar avatar = AvatarBuilder.BuildHumanAvatar(root, description);
                    // The avatar is tracked before the validity check, so an invalid one is still
                    // destroyed by the catch block.
                    if (avatar != null) objects.Add(avatar);
                    if (avatar == null || !avatar.isValid || !avatar.isHuman)
                    {
                        throw new InvalidDataException("Elranex's baked rig did not produce a valid humanoid Avatar.");
                    }
                    avatar.name = "Elranex humanoid";
                    var animator = root.AddComponent<Animator>();
                    animator.enabled = false;
                    animator.avatar = avatar;
                    for (int i = 0; i < allNodes.Length; i++)
                    {
                        allNodes[i].localPosition = positions[i];
                        allNodes[i].localRotation = rotations[i];
                        allNodes[i].localScale = scales[i];
                    }
                    foreach (var entry in humanNodes)
                    {
                        // Confirms that the Animator resolves each humanoid bone to the exact
                        // transform named in the file.
                        if (animator.GetBoneTransform(entry.Key) != entry.Value)
                        {
                            throw new InvalidDataException("Humanoid bone mapping failed for " + entry.Key + ".");
                        }
                    }

                    foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // localBounds is expressed in the root bone's space. This matrix maps mesh
                        // vertices from the renderer's space into that space, and the bounds are
                        // then grown around every mapped vertex.
                        var transform = renderer.rootBone.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                        var vertices = renderer.sharedMesh.vertices;
                        // The bounds start as a zero-size box at the first real vertex rather than
                        // at the origin, so an origin point outside the mesh is not included.
                        var bounds = new Bounds(transform.MultiplyPoint3x4(vertices[0]), Vector3.zero);
                        foreach (var vertex in vertices) bounds.Encapsulate(transform.MultiplyPoint3x4(vertex));
                        renderer.localBounds = bounds;
                    }
                }

                resources.AddRange(objects);
                return root;
            }
            catch
            {
                // Destroying root also removes its child nodes and the components on them; assets
                // held only in objects are destroyed separately. The bare throw keeps the original
                // exception and stack trace.
                if (root != null) UnityEngine.Object.Destroy(root);
                foreach (var resource in objects)
                {
                    if (resource != null) UnityEngine.Object.Destroy(resource);
                }
                throw;
            }
        }

        private static TextureWrapMode Wrap(int mode)
        {
            if (mode == 10497) return TextureWrapMode.Repeat;
            if (mode == 33071) return TextureWrapMode.Clamp;
            if (mode == 33648) return TextureWrapMode.Mirror;
            throw new InvalidDataException("Unsupported texture wrap mode.");
        }

        /// <summary>
        /// Reads a 32-bit integer and accepts it only within the inclusive range min..max.
        /// </summary>
        private static int Count(BinaryReader reader, int min, int max)
        {
            int value = reader.ReadInt32();
            if (value < min || value > max) throw new InvalidDataException("Invalid model count.");
            return value;
        }

        private static int Index(BinaryReader reader, int length)
        {
            // Accepts 0..length-1. With length 0 the upper bound is -1, so every value is
            // rejected.
            return Count(reader, 0, length - 1);
        }

        private static byte[] Bytes(BinaryReader reader, int count)
        {
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is turned into EndOfStreamException here.
            var value = reader.ReadBytes(count);
            if (value.Length != count) throw new EndOfStreamException();
            return value;
        }

        private static string Text(BinaryReader reader)
        {
            // Strings are length-prefixed, 1 to 4096 bytes, decoded as UTF-8 without a byte order
            // mark by a decoder that throws on invalid byte sequences.
            return new UTF8Encoding(false, true).GetString(Bytes(reader, Count(reader, 1, 4096)));
        }

        private static float Float(BinaryReader reader)
        {
            // NaN and infinities are rejected, so every float stored in transforms, colours,
            // weights and matrices is finite.
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite model value.");
            return value;
        }

        private static Vector3 Vector3Value(BinaryReader reader)
        {
            return new Vector3(Float(reader), Float(reader), Float(reader));
        }

        private static Vector2 Vector2Value(BinaryReader reader)
        {
            return new Vector2(Float(reader), Float(reader));
        }

        private static Vector3[] Vector3Array(BinaryReader reader, int count)
        {
            var values = new Vector3[count];
            // Elements are read back to back, each as its x, y, z floats in order.
            for (int i = 0; i < count; i++) values[i] = Vector3Value(reader);
            return values;
        }

        private static Vector2[] Vector2Array(BinaryReader reader, int count)
        {
            var values = new Vector2[count];
            for (int i = 0; i < count; i++) values[i] = Vector2Value(reader);
            return values;
        }
    }
}
