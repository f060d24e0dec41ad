/*
 * Builds a skinned, textured character at runtime from an embedded binary resource, then animates
 * it procedurally each frame. Build reads, in order, a header, a bone hierarchy, one or more
 * unindexed skinned meshes, a relaxed pose, a looping idle clip with its frame rate, and a PNG
 * texture. It rejects the whole resource on any out-of-range count or leftover bytes. SetPose
 * blends the idle clip toward the relaxed pose as horizontal speed rises, adds limb swing and head
 * pitch, and moves LookPivot to the head. Meshes, the texture and the material made here are
 * destroyed with the component.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SirenHeadMultiplayer
{
    internal sealed class ImportedCharacter : MonoBehaviour
    {
        /// <summary>
        /// Assets created at runtime and registered through Own; OnDestroy destroys each one that
        /// still exists.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Bones looked up by name. Build needs Head and Spine01, and SetPose needs UpLeg, Leg, Arm
        /// and ForeArm with _L and _R suffixes, so a missing name throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, Transform> namedBones = new Dictionary<string, Transform>();
        private Transform[] bones;
        /// <summary>
        /// One local rest pose per bone; SetPose blends toward it as movement rises.
        /// </summary>
        private Pose[] relaxed;
        /// <summary>
        /// Indexed as idle[frame][bone], with at least two frames, played at fps frames per second.
        /// </summary>
        private Pose[][] idle;
        /// <summary>
        /// clock is the fractional idle frame, stride is the walk-cycle phase in radians, and speed
        /// is the smoothed horizontal speed.
        /// </summary>
        private float fps, clock, speed, stride;
        private bool built;
        public Transform LookPivot { get; private set; }
        public Transform HeadBone { get; private set; }
        public SkinnedMeshRenderer[] Skins { get; private set; }

        public void Build()
        {
            // Later calls return at once, so Build can be called again after it has already run.
            if (built) return;
            using (var stream = typeof(ImportedCharacter).Assembly.GetManifestResourceStream(
                "SirenHeadMultiplayer.Character.shac"))
            {
                if (stream == null) throw new InvalidOperationException("The original character asset is missing.");
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // The header must be the ASCII tag SHAC followed by version 1.
                    if (Encoding.ASCII.GetString(ReadBytes(reader, 4)) != "SHAC" || reader.ReadInt32() != 1)
                        throw new InvalidDataException("Unsupported character asset format.");
                    int boneCount = Count(reader, 1, 128);
                    bones = new Transform[boneCount];
                    for (int i = 0; i < boneCount; i++)
                    {
                        string name = ReadName(reader);
                        int parent = reader.ReadInt32();
                        // Each parent must be -1 (meaning this component's transform) or an
                        // earlier index, so bones[parent] already exists when SetParent runs.
                        if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid bone hierarchy.");
                        var bone = new GameObject(name).transform;
                        bone.SetParent(parent < 0 ? this.transform : bones[parent], false);
                        var pose = ReadPose(reader);
                        bone.localPosition = pose.Position;
                        bone.localRotation = pose.Rotation;
                        bones[i] = bone;
                        // Add throws on a duplicate bone name.
                        namedBones.Add(name, bone);
                    }
                    HeadBone = namedBones["Head"];
                    // Bind poses are taken from the rest pose just read, before any SetPose call
                    // moves the bones. Each one maps this transform's space into that bone's local
                    // space.
                    var bindPoses = new Matrix4x4[boneCount];
                    for (int i = 0; i < boneCount; i++)
                        bindPoses[i] = bones[i].worldToLocalMatrix * this.transform.localToWorldMatrix;

                    Skins = new SkinnedMeshRenderer[Count(reader, 1, 8)];
                    for (int skin = 0; skin < Skins.Length; skin++)
                    {
                        string name = ReadName(reader);
                        // Vertices are stored as separate triangles with no sharing, so the index
                        // buffer is simply 0, 1, 2 up to vertexCount - 1. The 65000 cap stays
                        // under the 16-bit index range.
                        int vertexCount = Count(reader, 3, 65000);
                        if (vertexCount % 3 != 0) throw new InvalidDataException("Incomplete triangle in character.");
                        var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount];
                        var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                        var indices = new int[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            vertices[v] = ReadVector(reader); normals[v] = ReadVector(reader);
                            uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                            var weight = new BoneWeight
                            {
                                boneIndex0 = Count(reader, 0, boneCount - 1),
                                boneIndex1 = Count(reader, 0, boneCount - 1),
                                boneIndex2 = Count(reader, 0, boneCount - 1),
                                boneIndex3 = Count(reader, 0, boneCount - 1),
                                weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                                weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
                            };
                            // The four weights must sum to 1 within 0.001; for example, 0.6 + 0.3
                            // + 0.1 + 0 passes.
                            if (Mathf.Abs(weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3 - 1f) > .001f)
                                throw new InvalidDataException("Invalid character skin weights.");
                            weights[v] = weight; indices[v] = v;
                        }
                        var mesh = Own(new Mesh { name = name });
                        mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs;
                        mesh.triangles = indices; mesh.boneWeights = weights; mesh.bindposes = bindPoses;
                        mesh.RecalculateBounds();
                        var part = new GameObject(name); part.transform.SetParent(transform, false);
                        var renderer = part.AddComponent<SkinnedMeshRenderer>();
                        renderer.sharedMesh = mesh; renderer.bones = bones;
                        renderer.rootBone = namedBones["Spine01"];
                        renderer.quality = SkinQuality.Bone4;
                        // Fixed local bounds, centred 0.9 up and 2.4 by 2.4 by 2 in size, are used
                        // for culling instead of bounds taken from the rest mesh.
                        renderer.localBounds = new Bounds(new Vector3(0f, .9f, 0f),
                            new Vector3(2.4f, 2.4f, 2f));
                        Skins[skin] = renderer;
                    }

                    relaxed = new Pose[boneCount];
                    for (int i = 0; i < boneCount; i++) relaxed[i] = ReadPose(reader);
                    // At least two idle frames are required because SetPose always interpolates
                    // between frame and frame + 1.
                    idle = new Pose[Count(reader, 2, 600)][];
                    fps = reader.ReadSingle();
                    if (fps <= 0f || fps > 120f) throw new InvalidDataException("Invalid idle frame rate.");
                    for (int frame = 0; frame < idle.Length; frame++)
                    {
                        idle[frame] = new Pose[boneCount];
                        for (int b = 0; b < boneCount; b++) idle[frame][b] = ReadPose(reader);
                    }

                    // The texture is a length-prefixed PNG of 8 bytes to 4 MiB. LoadImage resizes
                    // the 2 by 2 placeholder, and passing true drops its CPU-side copy.
                    var png = ReadBytes(reader, Count(reader, 8, 4 * 1024 * 1024));
                    var texture = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false));
                    if (!texture.LoadImage(png, true)) throw new InvalidDataException("Character texture failed to load.");
                    texture.name = "Original Diffuse_Andrew_Skin1";
                    texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Repeat;
                    var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
                    if (shader == null) throw new InvalidOperationException("No character shader available.");
                    var material = Own(new Material(shader) { name = "Original M_Andrew", mainTexture = texture, color = Color.white });
                    // Gloss and metal values are zeroed only when the chosen shader has those
                    // properties, and the two keywords turn off specular highlights and
                    // reflections.
                    if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
                    if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                    if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 0f);
                    if (material.HasProperty("_GlossyReflections")) material.SetFloat("_GlossyReflections", 0f);
                    material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                    material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                    foreach (var skin in Skins) skin.sharedMaterial = material;
                    // Any bytes left after the texture mean the layout did not match, so the whole
                    // resource is rejected.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected character asset data.");
                }
            }
            LookPivot = new GameObject("Head look direction").transform;
            LookPivot.SetParent(transform, false); built = true;
            // built must be set first, or SetPose would return at once. A zero time step leaves
            // clock, speed and stride at zero, so this just applies idle frame 0.
            SetPose(Vector3.zero, 0f, 0f);
        }

        /// <summary>
        /// Applies one animation step: displacement is the movement since the previous call, pitch
        /// is the head angle in degrees, and deltaTime is the elapsed time.
        /// </summary>
        public void SetPose(Vector3 displacement, float pitch, float deltaTime)
        {
            if (!built) return;
            deltaTime = Mathf.Clamp(deltaTime, 0f, .25f);
            float distance = new Vector2(displacement.x, displacement.z).magnitude;
            // A zero step, or a horizontal move of 2 units or more in one step, counts as speed 0.
            // Otherwise speed is capped at 7; for example, 0.05 units in 1/60 s gives 3 units per
            // second.
            float measuredSpeed = deltaTime > 0f && distance < 2f ? Mathf.Min(distance / deltaTime, 7f) : 0f;
            // Exponential smoothing: with a step of 1/60 s, speed moves about 15% of the way to
            // the measured value on each call.
            speed = Mathf.Lerp(speed, measuredSpeed, 1f - Mathf.Exp(-deltaTime * 10f));
            // Wrapping at idle.Length - 1 keeps frame at or below idle.Length - 2, so frame + 1 is
            // always valid. With 10 frames, clock stays in [0, 9).
            clock = Mathf.Repeat(clock + deltaTime * fps, idle.Length - 1);
            stride = Mathf.Repeat(stride + speed * deltaTime * 2.8f, Mathf.PI * 2f);
            // movement reaches 1 at 2.5 units per second, where the idle clip is fully replaced by
            // the relaxed pose plus swing.
            float movement = Mathf.Clamp01(speed / 2.5f);
            int frame = Mathf.FloorToInt(clock); float blend = clock - frame;
            for (int i = 0; i < bones.Length; i++)
            {
                Pose a = idle[frame][i], b = idle[frame + 1][i];
                // Local poses are rewritten from the clip on every call, so the model-space
                // rotations below never accumulate across frames.
                bones[i].localPosition = Vector3.Lerp(Vector3.Lerp(a.Position, b.Position, blend), relaxed[i].Position, movement);
                bones[i].localRotation = Quaternion.Slerp(Quaternion.Slerp(a.Rotation, b.Rotation, blend), relaxed[i].Rotation, movement);
            }
            // The legs are half a cycle apart, and each arm swings opposite its leg. The knee
            // bends only on the positive half of the phase. Parent bones rotate before their
            // children, which then turn on top of the inherited motion.
            for (int leg = 0; leg < 2; leg++)
            {
                string side = leg == 0 ? "_L" : "_R"; float phase = Mathf.Sin(stride + leg * Mathf.PI);
                RotateInModelSpace(namedBones["UpLeg" + side], phase * 28f * movement);
                RotateInModelSpace(namedBones["Leg" + side], Mathf.Max(0f, phase) * 35f * movement);
                RotateInModelSpace(namedBones["Arm" + side], -phase * 22f * movement);
                RotateInModelSpace(namedBones["ForeArm" + side], -8f * movement);
            }
            // Pitch is clamped to plus or minus 65 degrees and applied about the character's right
            // axis.
            RotateInModelSpace(HeadBone, Mathf.Clamp(pitch, -65f, 65f));
            // LookPivot sits 0.075 above the posed head in this transform's space and carries only
            // the pitch, not the head's idle motion.
            LookPivot.localPosition = transform.InverseTransformPoint(HeadBone.position) + Vector3.up * .075f;
            LookPivot.localRotation = Quaternion.Euler(Mathf.Clamp(pitch, -65f, 65f), 0f, 0f);
        }
        /// <summary>
        /// Rotates about the character's world right axis, on top of the bone's current world
        /// rotation.
        /// </summary>
        private void RotateInModelSpace(Transform bone, float degrees)
        { bone.rotation = Quaternion.AngleAxis(degrees, transform.right) * bone.rotation; }

        private T Own<T>(T resource) where T : UnityEngine.Object { owned.Add(resource); return resource; }
        /// <summary>
        /// The truth test skips assets that were already destroyed elsewhere.
        /// </summary>
        private void OnDestroy() { foreach (var o in owned) if (o) Destroy(o); owned.Clear(); }
        private static Vector3 ReadVector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        /// <summary>
        /// A pose is three position floats followed by a quaternion stored as x, y, z, w.
        /// </summary>
        private static Pose ReadPose(BinaryReader reader) { return new Pose { Position = ReadVector(reader), Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) }; }
        /// <summary>
        /// Reads a 32-bit value and throws if it falls outside min to max, inclusive.
        /// </summary>
        private static int Count(BinaryReader reader, int min, int max) { int count = reader.ReadInt32(); if (count < min || count > max) throw new InvalidDataException("Invalid character asset count."); return count; }
        /// <summary>
        /// Throws when the stream ends before length bytes have been read.
        /// </summary>
        private static byte[] ReadBytes(BinaryReader reader, int length) { var data = reader.ReadBytes(length); if (data.Length != length) throw new EndOfStreamException(); return data; }
        /// <summary>
        /// A name is a counted UTF-8 byte string of 1 to 256 bytes.
        /// </summary>
        private static string ReadName(BinaryReader reader) { return Encoding.UTF8.GetString(ReadBytes(reader, Count(reader, 1, 256))); }
        private struct Pose { public Vector3 Position; public Quaternion Rotation; }
    }
}
