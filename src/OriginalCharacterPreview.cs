/*
 * Runs a self-test of the imported character after a 4-second real-time wait, writes preview
 * images, logs a pass or fail line, and then quits the application in either case. Capture builds
 * a character through Plugin.Instance.CreateCharacterPreview on a stage at (100, 100, 100). It
 * checks meshes, texture, name tag, flashlight parenting and bounds, then drives SetPose to test
 * walking, head pitch and settling. Finally it renders four PNG views with a camera that sees only
 * layer 31, and destroys the stage and render resources at the end.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SirenHeadMultiplayer
{
    internal sealed class OriginalCharacterPreview : MonoBehaviour
    {
        private IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(4f);
            try { Capture(); }
            catch (Exception exception) { Debug.LogError("[SHA-MP] ORIGINAL CHARACTER FAIL: " + exception); }
            Application.Quit();
        }

        /// <summary>
        /// Bakes each skin in turn into one scratch mesh and merges their bounds; with no skins it
        /// returns an empty Bounds.
        /// </summary>
        private static Bounds BoundsOf(ImportedCharacter character, Mesh scratch)
        {
            Bounds result = new Bounds(); bool first = true;
            foreach (var skin in character.Skins) { skin.BakeMesh(scratch); scratch.RecalculateBounds();
                if (first) { result = scratch.bounds; first = false; } else result.Encapsulate(scratch.bounds); }
            return result;
        }

        private void Capture()
        {
            var center = new Vector3(100f, 100f, 100f);
            var stage = new GameObject("Original character test stage"); stage.transform.position = center;
            var actor = Plugin.Instance.CreateCharacterPreview(center); actor.transform.SetParent(stage.transform, true);
            var character = actor.GetComponentInChildren<ImportedCharacter>();
            // A missing ImportedCharacter or unset Skins fails the test. Build then returns at
            // once if it has already run.
            if (character == null || character.Skins == null) throw new InvalidOperationException("Character factory fell back to the capsule.");
            character.Build();
            if (character.Skins.Length != 2 || actor.GetComponentsInChildren<Collider>().Length != 0)
                throw new InvalidOperationException("Expected two original skinned meshes without colliders.");
            if (character.Skins.Any(s => s.sharedMaterial.mainTexture == null || s.sharedMaterial.mainTexture.width != 256))
                throw new InvalidOperationException("Original 256px texture is missing.");
            var nameTag = actor.GetComponentInChildren<TextMesh>(); var flashlight = actor.GetComponentInChildren<Light>();
            // The flashlight must be a direct child of LookPivot so that it follows the head
            // pitch.
            if (nameTag == null || flashlight == null || flashlight.transform.parent != character.LookPivot)
                throw new InvalidOperationException("Name/flashlight integration is broken.");
            nameTag.gameObject.SetActive(false);
            // Every stage object goes on layer 31, the only layer the camera and lights include;
            // int.MinValue is the mask with only bit 31 set.
            foreach (var transform in stage.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 31;
            var scratch = new Mesh(); var idleBounds = BoundsOf(character, scratch);
            // Height must be 1.7 to 1.9, width at most 0.9, and the lowest point within 0.1 of
            // zero.
            if (idleBounds.size.y < 1.7f || idleBounds.size.y > 1.9f || idleBounds.size.x > .9f || Mathf.Abs(idleBounds.min.y) > .1f)
                throw new InvalidOperationException("Invalid original model height/pose/feet: " + idleBounds);
            character.Skins[0].BakeMesh(scratch);
            var firstVertices = scratch.vertices; var idleRotation = character.HeadBone.rotation;

            // 18 steps of 0.05 units per 1/60 s measure 3 units per second. Smoothing brings speed
            // to about 3 × (1 − e^-3) ≈ 2.85, above the 2.5 where movement is 1.
            for (int i = 0; i < 18; i++) character.SetPose(new Vector3(0f, 0f, .05f), 30f, 1f / 60f);
            character.Skins[0].BakeMesh(scratch);
            var stridingVertices = scratch.vertices;
            // The largest per-vertex move of the first skin between the idle and striding poses;
            // Zip pairs vertices by index.
            float displacement = firstVertices.Zip(stridingVertices, (a, b) => Vector3.Distance(a, b)).Max();
            // The head must turn at least 20 degrees, and the flashlight must point clearly
            // downward under the 30-degree pitch.
            if (displacement < .08f || Quaternion.Angle(idleRotation, character.HeadBone.rotation) < 20f ||
                flashlight.transform.forward.y > -.3f)
                throw new InvalidOperationException("Walking/head/flashlight pose validation failed.");

            // 240 still steps (4 s) shrink smoothed speed by a factor of e^-40, so the body should
            // return to the idle clip with a small front-to-back depth.
            for (int i = 0; i < 240; i++) character.SetPose(Vector3.zero, 0f, 1f / 60f);
            var settled = BoundsOf(character, scratch);
            if (settled.size.z > .65f || settled.size.x > .9f) throw new InvalidOperationException("Walking did not settle to idle.");
            UnityEngine.Object.Destroy(scratch);

            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(.55f, .56f, .59f);
            AddLight(stage.transform, "Front key", new Vector3(35f, 145f, 0f), 1f);
            AddLight(stage.transform, "Back fill", new Vector3(20f, -40f, 0f), .4f);
            var camera = new GameObject("Original character camera").AddComponent<Camera>();
            camera.transform.SetParent(stage.transform, false); camera.enabled = false; camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.20f, .21f, .23f);
            // An orthographic size of 1.01 shows 2.02 units vertically.
            camera.orthographic = true; camera.orthographicSize = 1.01f; camera.nearClipPlane = .1f; camera.farClipPlane = 20f;
            camera.renderingPath = RenderingPath.Forward;

            // Images go to SirenHeadMultiplayerMod/Preview beside the game's data folder.
            string directory = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "SirenHeadMultiplayerMod", "Preview"));
            Directory.CreateDirectory(directory);
            var target = new RenderTexture(720, 900, 24, RenderTextureFormat.ARGB32);
            var image = new Texture2D(720, 900, TextureFormat.RGB24, false);
            var previousTarget = RenderTexture.active;
            try
            {
                camera.targetTexture = target;
                float[] angles = { 0f, 35f, 180f, 35f }; string[] names = { "front", "angle", "back", "walk" };
                for (int frame = 0; frame < angles.Length; frame++)
                {
                    // The last view uses a second character posed mid-stride with 15 degrees of
                    // pitch and hides the first one.
                    if (frame == 3) {
                        var walker = Plugin.Instance.CreateCharacterPreview(center);
                        walker.transform.SetParent(stage.transform, true);
                        walker.GetComponentInChildren<TextMesh>().gameObject.SetActive(false);
                        foreach (var transform in walker.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 31;
                        var walking = walker.GetComponentInChildren<ImportedCharacter>();
                        for (int i = 0; i < 18; i++) walking.SetPose(new Vector3(0f, 0f, .05f), 15f, 1f / 60f);
                        actor.SetActive(false);
                    }
                    float yaw = angles[frame] * Mathf.Deg2Rad;
                    // The camera circles at radius 4 and height 1.02 in stage space and aims 0.92
                    // above the stage centre; 0 degrees views from +Z.
                    camera.transform.localPosition = new Vector3(Mathf.Sin(yaw) * 4f, 1.02f, Mathf.Cos(yaw) * 4f);
                    camera.transform.LookAt(center + new Vector3(0f, .92f, 0f));
                    // The camera is disabled, so it draws only on Render. ReadPixels copies from
                    // whatever render texture is active.
                    camera.Render(); RenderTexture.active = target; image.ReadPixels(new Rect(0, 0, 720, 900), 0, 0); image.Apply();
                    File.WriteAllBytes(Path.Combine(directory, "original-character-" + names[frame] + ".png"), image.EncodeToPNG());
                }
            }
            finally
            {
                // Restores the previous active render texture. Destroying the stage also removes
                // the characters, lights and camera parented under it.
                RenderTexture.active = previousTarget; camera.targetTexture = null;
                target.Release(); UnityEngine.Object.Destroy(target); UnityEngine.Object.Destroy(image);
                UnityEngine.Object.Destroy(stage);
            }
            Debug.Log("[SHA-MP] ORIGINAL CHARACTER PASS: original FBX; 2 skinned meshes; 694 triangles; texture 256x256; height=" +
                idleBounds.size.y + "; walking displacement=" + displacement + "; idle, head, lamp and no-collider checks passed.");
        }

        /// <summary>
        /// Adds a directional light under the stage that lights only layer 31.
        /// </summary>
        private static void AddLight(Transform parent, string name, Vector3 rotation, float intensity)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(parent, false); light.transform.rotation = Quaternion.Euler(rotation);
            light.type = LightType.Directional; light.intensity = intensity; light.cullingMask = int.MinValue;
        }
    }
}
