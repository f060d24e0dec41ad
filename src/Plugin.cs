using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SirenHeadMultiplayer;

[HarmonyPatch(typeof(SirenHeadHandler), nameof(SirenHeadHandler.jumpscare_player))]
internal static class JumpscarePatch
{
    private static bool Prefix(SirenHeadHandler __instance)
    {
        // Returning false skips the original jumpscare; with no plugin instance the scare always
        // runs as normal.
        return Plugin.Instance == null || !Plugin.Instance.ShouldRedirectJumpscare(__instance);
    }
}

[HarmonyPatch(typeof(InteractableHandler), nameof(InteractableHandler.interact))]
internal static class InteractionPatch
{
    /// <summary>
    /// A postfix reports only after the original interaction has run.
    /// </summary>
    private static void Postfix(InteractableHandler __instance)
    {
        if (Plugin.Instance != null)
        {
            Plugin.Instance.OnLocalInteraction(__instance);
        }
    }
}

internal sealed class FaceCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        if (Camera.main != null)
        {
            // The look direction points from the camera to the label, so the label's forward faces
            // away and its text reads unmirrored.
            transform.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);
        }
    }
}

/// <summary>
/// The mod's entry, added by the loader. Every frame it sends the local player's state to the peers
/// and moves their bodies; uses and scares cross over as datagrams too. A datagram is text split by
/// '|': "S|x|y|z|yaw|pitch|name" (feet position, degrees), "I|path" (an interactable was used) and
/// "J|path" (that monster caught the receiving player).
/// </summary>
[BepInPlugin(Guid, "SirenHeadMultiplayer", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    private const string Guid = "sirenheadmultiplayer";
    // The first-person camera sits this high above the player's feet, where a body stands.
    private const float EyeHeight = 1.6f;
    public static Plugin Instance { get; private set; }
    // The game's command line; tests put their own settings here before the plugin is added.
    internal static string[] CommandLine = Environment.GetCommandLineArgs();
    private readonly List<IPEndPoint> peers = new List<IPEndPoint>();
    private readonly Dictionary<IPEndPoint, RemotePlayer> remotes = new Dictionary<IPEndPoint, RemotePlayer>();
    private string playerName = "Player";
    private Harmony harmony;
    private UdpClient socket;
    // True while a use or scare sent by a peer runs here, so the patches neither send it back nor
    // redirect it again.
    private bool fromPeer;

    private void Awake()
    {
        Instance = this;
        harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
        int port = 27800;
        for (int i = 0; i + 1 < CommandLine.Length; i++)
        {
            string value = CommandLine[i + 1];
            if (CommandLine[i] == "-shmp-name") playerName = value;
            else if (CommandLine[i] == "-shmp-port") port = int.Parse(value);
            else if (CommandLine[i] == "-shmp-peer")
            {
                // The socket is IPv4, so a host name is taken by its IPv4 address.
                int colon = value.LastIndexOf(':');
                peers.Add(new IPEndPoint(Dns.GetHostAddresses(value.Substring(0, colon)).First(a => a.AddressFamily == AddressFamily.InterNetwork), int.Parse(value.Substring(colon + 1))));
            }
        }
        if (CommandLine.Contains("-shmp-character-preview")) gameObject.AddComponent<OriginalCharacterPreview>();
        socket = new UdpClient(port);
        Debug.Log("[SHA-MP] " + playerName + " on UDP port " + ((IPEndPoint)socket.Client.LocalEndPoint).Port + "; peers: " + string.Join(", ", peers));
    }

    // Frees the port and the patches, so a plugin added later (as each test adds one) starts afresh.
    private void OnDestroy() { socket.Close(); harmony.UnpatchAll(Guid); }

    private void Update()
    {
        while (socket.Available > 0)
        {
            IPEndPoint sender = null; string[] fields;
            try { fields = Encoding.UTF8.GetString(socket.Receive(ref sender)).Split(new[] { '|' }, 7); }
            // Windows reports a peer that is not listening yet as an error on the next receive.
            catch (SocketException) { continue; }
            if (!peers.Contains(sender)) peers.Add(sender);
            if (fields[0] == "S") Heard(sender, fields);
            else if (fields[0] == "I") RunFromPeer<InteractableHandler>(fields[1], interactable => interactable.interact());
            else if (fields[0] == "J") RunFromPeer<SirenHeadHandler>(fields[1], monster => monster.jumpscare_player());
        }
        var camera = Camera.main;
        if (camera != null)
        {
            var feet = Feet(camera); var look = camera.transform.forward;
            SendAll(string.Format(CultureInfo.InvariantCulture, "S|{0}|{1}|{2}|{3}|{4}|{5}", feet.x, feet.y, feet.z,
                Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, -Mathf.Asin(look.y) * Mathf.Rad2Deg, playerName));
        }
        foreach (var remote in remotes.Values)
        {
            var body = remote.Body.transform; var displacement = remote.Position - body.position;
            body.position = remote.Position; body.rotation = Quaternion.Euler(0f, remote.Yaw, 0f);
            if (remote.Character != null) remote.Character.SetPose(displacement, remote.Pitch, Time.deltaTime);
        }
    }

    private void Heard(IPEndPoint sender, string[] fields)
    {
        var position = new Vector3(Parse(fields[1]), Parse(fields[2]), Parse(fields[3]));
        if (!remotes.TryGetValue(sender, out var remote))
        {
            remotes[sender] = remote = new RemotePlayer { Body = CreateCharacterPreview(position) };
            remote.Character = remote.Body.GetComponentInChildren<ImportedCharacter>();
            remote.Body.GetComponentInChildren<TextMesh>().text = fields[6];
            Debug.Log("[SHA-MP] " + fields[6] + " joined from " + sender);
        }
        remote.Position = position; remote.Yaw = Parse(fields[4]); remote.Pitch = Parse(fields[5]);
    }

    private void RunFromPeer<T>(string path, Action<T> run) where T : Component
    {
        // An object that this game does not have at that path is ignored.
        var target = FindObjectsOfType<T>().FirstOrDefault(t => PathOf(t.transform) == path);
        if (target == null) return;
        fromPeer = true;
        try { run(target); } finally { fromPeer = false; }
    }

    internal void OnLocalInteraction(InteractableHandler interactable)
    {
        if (!fromPeer) SendAll("I|" + PathOf(interactable.transform));
    }

    internal bool ShouldRedirectJumpscare(SirenHeadHandler monster)
    {
        var camera = Camera.main; var at = monster.transform.position;
        if (fromPeer || camera == null) return false;
        var nearest = remotes.Select(r => (peer: r.Key, distance: Vector3.Distance(at, r.Value.Body.transform.position)))
            .OrderBy(r => r.distance).FirstOrDefault();
        if (nearest.peer == null || nearest.distance >= Vector3.Distance(at, Feet(camera))) return false;
        Send("J|" + PathOf(monster.transform), nearest.peer);
        Debug.Log("[SHA-MP] " + monster.name + " caught the player at " + nearest.peer + "; the scare goes there");
        return true;
    }

    /// <summary>
    /// The character factory of the self-test and of every remote player: the imported body, a name
    /// tag above the head and a flashlight that turns with the head; no colliders, so bodies never
    /// block the local player.
    /// </summary>
    public GameObject CreateCharacterPreview(Vector3 position)
    {
        var root = new GameObject("SHA-MP player"); root.transform.position = position;
        var character = new GameObject("Original character").AddComponent<ImportedCharacter>(); var lamp = character.transform;
        try { character.Build(); character.transform.SetParent(root.transform, false); lamp = character.LookPivot; }
        catch (Exception exception)
        {
            // The half-built character was never put under the root, so nothing finds it there.
            Debug.LogError("[SHA-MP] Character build failed, using a capsule: " + exception);
            Destroy(character.gameObject);
            lamp = GameObject.CreatePrimitive(PrimitiveType.Capsule).transform; Destroy(lamp.GetComponent<Collider>());
            lamp.SetParent(root.transform, false); lamp.localPosition = Vector3.up;
        }
        var nameTag = new GameObject("Name tag").AddComponent<TextMesh>(); nameTag.gameObject.AddComponent<FaceCamera>();
        nameTag.transform.SetParent(root.transform, false); nameTag.transform.localPosition = new Vector3(0f, 2.1f, 0f);
        nameTag.anchor = TextAnchor.LowerCenter; nameTag.characterSize = .05f;
        var flashlight = new GameObject("Flashlight").AddComponent<Light>(); flashlight.type = LightType.Spot;
        flashlight.transform.SetParent(lamp, false);
        return root;
    }

    private void SendAll(string message) { foreach (var peer in peers) Send(message, peer); }
    private void Send(string message, IPEndPoint peer) { var data = Encoding.UTF8.GetBytes(message); socket.Send(data, data.Length, peer); }
    private static Vector3 Feet(Camera camera) => camera.transform.position - Vector3.up * EyeHeight;
    private static float Parse(string value) => float.Parse(value, CultureInfo.InvariantCulture);
    private static string PathOf(Transform transform) => (transform.parent == null ? "" : PathOf(transform.parent)) + "/" + transform.name;

    private sealed class RemotePlayer
    {
        public GameObject Body;
        public ImportedCharacter Character;
        public Vector3 Position;
        public float Yaw, Pitch;
    }
}
