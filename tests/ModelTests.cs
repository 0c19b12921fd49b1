/*
 * Tests BakedModel.Load and ReferencePose.CalculateRootOffset against the Elranex.model file
 * beside the test assembly. The load tests corrupt one spot, found by searching the untouched
 * bytes for known ASCII names, and require an InvalidDataException that leaves no new objects and
 * an empty resource list. The root offset tests build flat humanoid rigs in code and compare the
 * offset height for each toe and foot combination, or expect an ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GalteVik;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ModelTests
{
    static readonly string ModelPath = Path.Combine(Path.GetDirectoryName(typeof(OblaRixPlugin).Assembly.Location), "Elranex.model");

    /// <summary>
    /// A fresh HDRP/Lit material with the white texture on _BaseColorMap, passed to Load as the
    /// game material.
    /// </summary>
    static Material GameMaterial()
    {
        var material = new Material(Shader.Find("HDRP/Lit"));
        material.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
        return material;
    }

    [Fact]
    public void LoadBuildsTheTemplate()
    {
        var resources = new List<Object>();
        var root = BakedModel.Load(ModelPath, GameMaterial(), resources);
        Assert.Equal(127, root.GetComponentsInChildren<Transform>(true).Length);
        var avatar = root.GetComponent<Animator>().avatar;
        Assert.True(avatar.isValid && avatar.isHuman);
        Assert.Equal(2, root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length);
        Assert.Equal(8, resources.Count);
        Object.Destroy(root);
    }

    /// <summary>
    /// Offset of the first occurrence of the ASCII text, or -1; every call searches the original
    /// bytes, so edits never shift what is found.
    /// </summary>
    static int Find(byte[] data, string text) => data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text));

    [Theory]
    [InlineData("header")]
    [InlineData("version")]
    [InlineData("source")]
    [InlineData("count")]
    [InlineData("duplicate name")]
    [InlineData("node order")]
    [InlineData("skin weights")]
    [InlineData("wrap mode")]
    [InlineData("texture")]
    [InlineData("trailing bytes")]
    public void LoadRefusesBadDataAndLeavesNothing(string fault)
    {
        var data = File.ReadAllBytes(ModelPath).ToList();
        var bytes = data.ToArray();
        // Replaces the four bytes at offset with value in the machine's byte order, so the list
        // keeps its length and later offsets stay valid.
        void Write(int offset, int value) { data.RemoveRange(offset, 4); data.InsertRange(offset, BitConverter.GetBytes(value)); }
        // The vertex count is read right after the 15-character mesh name; the skin weights case
        // then overwrites the float at mesh + 4 + vertices × 56 with 0.5.
        int mesh = Find(bytes, "ElranexBodyMesh") + 15, vertices = BitConverter.ToInt32(bytes, mesh);
        switch (fault)
        {
            case "header": data[7] = (byte)'X'; break;
            case "version": Write(8, 2); break;
            case "source": data[12] ^= 1; break;
            case "count": Write(44, 125); break;
            // Both Find calls search the unedited bytes, so the six removed bytes are replaced by
            // Hand.L at the same offset and the length is unchanged.
            case "duplicate name": data.RemoveRange(Find(bytes, "Hand.R"), 6); data.InsertRange(Find(bytes, "Hand.R"), Encoding.ASCII.GetBytes("Hand.L")); break;
            case "node order": Write(Find(bytes, "Armature") + 8, 0); break;
            case "skin weights": Write(mesh + 4 + vertices * 56, BitConverter.SingleToInt32Bits(.5f)); break;
            case "wrap mode": Write(Find(bytes, "ElranexBaseColor") + 16, 1); break;
            case "texture": data[Find(bytes, "PNG")] = 0; break;
            case "trailing bytes": data.Add(0); break;
        }
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, data.ToArray());
        var material = GameMaterial();
        int before = Object.FindObjectsOfType<Object>(true).Length;
        var resources = new List<Object>();
        Assert.Throws<InvalidDataException>(() => BakedModel.Load(path, material, resources));
        // A refused load must destroy whatever it built, so the count of live objects, inactive
        // ones included, equals the count before the call.
        Assert.Equal(before, Object.FindObjectsOfType<Object>(true).Length);
        Assert.Empty(resources);
        File.Delete(path);
    }

    /// <summary>
    /// Each bone becomes a direct child of the root, named after its enum value, raised to the
    /// given height and mapped to Unity's human bone name.
    /// </summary>
    static Animator Rig(params (HumanBodyBones bone, float height)[] bones)
    {
        var root = new GameObject("Rig");
        var human = bones.Select(entry =>
        {
            var node = new GameObject(entry.bone.ToString()).transform;
            node.SetParent(root.transform, false);
            node.localPosition = new Vector3(0f, entry.height, 0f);
            return new HumanBone { boneName = node.name, humanName = HumanTrait.BoneName[(int)entry.bone] };
        }).ToArray();
        var animator = root.AddComponent<Animator>();
        animator.avatar = AvatarBuilder.BuildHumanAvatar(root, new HumanDescription { human = human });
        return animator;
    }

    /// <summary>
    /// Centre y 0.9 and height 1.8 span the box from y 0 to 1.8.
    /// </summary>
    static readonly Bounds BodyBounds = new Bounds(new Vector3(0f, .9f, 0f), new Vector3(.5f, 1.8f, .5f));

    [Theory]
    [InlineData(true, true, 0.16610197f)]
    [InlineData(true, false, 0.30675445f)]
    [InlineData(false, true, 0.02544950f)]
    [InlineData(false, false, 0.10125361f)]
    public void RootOffsetUsesBothToesElseTheOneToeElseTheFeet(bool leftToe, bool rightToe, float height)
    {
        var bones = new List<(HumanBodyBones, float)> { (HumanBodyBones.Hips, 1f), (HumanBodyBones.LeftFoot, .1f), (HumanBodyBones.RightFoot, .3f) };
        if (leftToe) bones.Add((HumanBodyBones.LeftToes, 0f));
        if (rightToe) bones.Add((HumanBodyBones.RightToes, .2f));
        var offset = ReferencePose.CalculateRootOffset(Rig(bones.ToArray()), BodyBounds, 1f);
        Assert.Equal(height, offset.y, 4);
    }

    [Theory]
    [InlineData("null animator")]
    [InlineData("flat bounds")]
    [InlineData("bad scale")]
    [InlineData("no hips")]
    [InlineData("no feet or toes")]
    public void RootOffsetRefusesWhatItCannotFit(string fault)
    {
        // Every fault but its own uses the valid rig of hips plus one toe, so only the named input
        // is wrong.
        var animator = fault == "no hips" ? Rig((HumanBodyBones.LeftToes, 0f)) : fault == "no feet or toes" ? Rig((HumanBodyBones.Hips, 1f)) : Rig((HumanBodyBones.Hips, 1f), (HumanBodyBones.LeftToes, 0f));
        var bounds = fault == "flat bounds" ? new Bounds(Vector3.zero, new Vector3(1f, 0f, 1f)) : BodyBounds;
        Assert.ThrowsAny<ArgumentException>(() => ReferencePose.CalculateRootOffset(fault == "null animator" ? null : animator, bounds, fault == "bad scale" ? 0f : 1f));
    }
}
