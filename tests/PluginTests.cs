using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BigGustave;
using SirenHeadMultiplayer;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One Plugin a test, added as the loader adds it and run frame by frame; plain UDP sockets on
/// 127.0.0.1 play the other players.
/// </summary>
public sealed class PluginTests : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly int port;

    public PluginTests()
    {
        Console.SetOut(log);
        // Binding to port 0 lets the system choose a free port, and the probe is closed at once so
        // the Plugin can bind that number.
        using (var probe = new UdpClient(0)) port = Port(probe);
    }

    public void Dispose()
    {
        // Only roots are destroyed, since killing a GameObject takes its children with it. Destroy
        // only queues the object, so the Step(0) below is what removes them, running OnDestroy,
        // before the next test adds its Plugin.
        foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) UnityEngine.Object.Destroy(root.gameObject);
        Application.Step(0f); Console.SetOut(console);
    }

    [Fact]
    public void CharacterSelfTestPassesAndWritesFourViews()
    {
        // The self-test writes its PNGs next to the Data folder in the working directory. Deleting
        // the folder first means the four files checked below must come from this run.
        string preview = Path.Combine(Application.dataPath, "..", "SirenHeadMultiplayerMod", "Preview");
        if (Directory.Exists(preview)) Directory.Delete(preview, true);
        var plugin = Load("-shmp-port", port.ToString(), "-shmp-character-preview");
        Assert.Same(plugin, Plugin.Instance);
        var until = DateTime.UtcNow.AddSeconds(30);
        while (Application.Step(1f / 60f) && DateTime.UtcNow < until) Thread.Sleep(10);
        Assert.Contains("[SHA-MP] ORIGINAL CHARACTER PASS", log.ToString());
        foreach (var view in new[] { "front", "angle", "back", "walk" })
        {
            var png = Png.Open(Path.Combine(preview, "original-character-" + view + ".png"));
            Assert.Equal((720, 900), (png.Width, png.Height));
        }
    }

    [Fact]
    public void RemotePlayerGetsABodyThatFollowsWalksAndLooks()
    {
        using var bob = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Load("-shmp-name", "Alice", "-shmp-port", port.ToString(), "-shmp-peer", "127.0.0.1:" + Port(bob));
        new GameObject("Player") { tag = "MainCamera" }.AddComponent<Camera>().transform.position = new Vector3(1f, 1.6f, 2f);
        Frame();
        IPEndPoint alice = null; string state = Encoding.UTF8.GetString(bob.Receive(ref alice));
        // With the camera at (1, 1.6, 2), the state is expected to start with 1|0|2, a y of 0
        // rather than the camera's 1.6, and to end with the name.
        Assert.StartsWith("S|1|0|2|", state); Assert.EndsWith("|Alice", state);

        Send(bob, "S|3|0|4|90|0|Bob"); Frame();
        var nameTag = Assert.Single(UnityEngine.Object.FindObjectsOfType<TextMesh>()); var body = nameTag.transform.parent;
        Assert.Equal("Bob", nameTag.text);
        // Skins[1] is taken as the legs, and baking it turns the current pose into vertices that
        // can be compared after later moves.
        var legs = body.GetComponentInChildren<ImportedCharacter>().Skins[1]; var mesh = new Mesh(); legs.BakeMesh(mesh); var still = mesh.vertices;
        // A jump of 2 units or more in one frame is a teleport, not a step: the legs stay still.
        for (int i = 0; i < 10; i++) { Send(bob, "S|30|0|4|0|0|Bob"); Frame(); }
        legs.BakeMesh(mesh); Assert.True(still.Zip(mesh.vertices, Vector3.Distance).Max() < 1e-4f);

        // Twenty steps of .04 units, 2.4 units per second at 60 frames, take Bob from z 4 to 4.8.
        // That is slow enough to be a walk, so some leg vertex must move more than .05, and the
        // body must end at the last state sent.
        for (int i = 1; i <= 20; i++) { Send(bob, "S|30|0|" + (4f + i * .04f).ToString(CultureInfo.InvariantCulture) + "|0|30|Bob"); Frame(); }
        legs.BakeMesh(mesh);
        Assert.True(still.Zip(mesh.vertices, Vector3.Distance).Max() > .05f);
        Assert.True(Vector3.Distance(new Vector3(30f, 0f, 4.8f), body.position) < 1e-3f);
        // The sixth field, 30 in the walk above, must tilt the flashlight down, giving a forward y
        // below -.3.
        Assert.True(body.GetComponentInChildren<Light>().transform.forward.y < -.3f);
    }

    [Fact]
    public void AUseRunsOnceAtTheSamePathOnThePeerAndIsNotSentBack()
    {
        using var bob = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Load("-shmp-port", port.ToString());
        var house = new GameObject("House").transform; var door = new GameObject("Door").AddComponent<InteractableHandler>();
        door.transform.SetParent(house, false); new GameObject("Window").AddComponent<InteractableHandler>().transform.SetParent(house, false);
        // Bob is no peer of the settings: he becomes one by sending.
        Send(bob, "S|0|0|0|0|0|Bob"); Frame();
        // The patched interact still runs locally (Door is used counts once below), and it reaches
        // Bob as I| with the door's path from the root.
        door.interact();
        Assert.Equal(new[] { "I|/House/Door" }, Messages(bob));

        // Window exists and runs once, while Attic matches no object and nothing runs. Neither use
        // is sent back to Bob, who sent it.
        Send(bob, "I|/House/Window"); Send(bob, "I|/House/Attic"); Frame();
        Assert.Equal((1, 1), (Count("[game] Window is used"), Count("[game] Door is used")));
        Assert.Empty(Messages(bob));
    }

    [Fact]
    public void TheScareGoesToThePlayerNearestTheMonster()
    {
        using var bob = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); using var carol = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Load("-shmp-port", port.ToString());
        new GameObject("Player") { tag = "MainCamera" }.AddComponent<Camera>().transform.position = new Vector3(0f, 1.6f, 0f);
        var monster = new GameObject("SirenHead").AddComponent<SirenHeadHandler>();
        Send(bob, "S|10|0|10|0|0|Bob"); Send(carol, "S|-10|0|10|0|0|Carol"); Frame();

        // From (9, 0, 9), Bob is about 1.4 away and the local player about 12.8, so the scare goes
        // only to Bob and does not run here.
        monster.transform.position = new Vector3(9f, 0f, 9f); monster.jumpscare_player();
        Assert.Equal(0, Count("[game] SirenHead jumpscares the player"));
        Assert.Equal(new[] { "J|/SirenHead" }, Messages(bob)); Assert.Empty(Messages(carol));

        // At (1, 0, 1) the local player, about 2.1 away, is nearer than Bob at about 12.7, so the
        // game's own scare runs and nothing is sent.
        monster.transform.position = new Vector3(1f, 0f, 1f); monster.jumpscare_player();
        Assert.Equal(1, Count("[game] SirenHead jumpscares the player"));
        Assert.Empty(Messages(bob)); Assert.Empty(Messages(carol));

        // A scare sent by Bob runs here even with Bob nearer: it is not redirected again.
        monster.transform.position = new Vector3(9f, 0f, 9f); Send(bob, "J|/SirenHead"); Frame();
        Assert.Equal(2, Count("[game] SirenHead jumpscares the player"));
        Assert.Empty(Messages(bob));
    }

    private static Plugin Load(params string[] commandLine)
    {
        Plugin.CommandLine = commandLine;
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    private static int Port(UdpClient socket) => ((IPEndPoint)socket.Client.LocalEndPoint).Port;
    /// <summary>
    /// The short sleep leaves time for sent datagrams to arrive between frames.
    /// </summary>
    private static void Frame() { Application.Step(1f / 60f); Thread.Sleep(5); }
    private void Send(UdpClient from, string message) { var data = Encoding.UTF8.GetBytes(message); from.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port)); }
    /// <summary>
    /// Lines are trimmed before the comparison so that a trailing \r from the console's line
    /// endings does not stop a match.
    /// </summary>
    private int Count(string line) => log.ToString().Split('\n').Count(l => l.Trim() == line);

    /// <summary>
    /// What the plugin sent to that socket, without the player states of every frame.
    /// </summary>
    private static List<string> Messages(UdpClient socket)
    {
        // After the 20 ms wait, everything queued is read, so each call empties the socket and a
        // later call sees only newer messages.
        Thread.Sleep(20); var messages = new List<string>(); IPEndPoint from = null;
        while (socket.Available > 0) messages.Add(Encoding.UTF8.GetString(socket.Receive(ref from)));
        return messages.Where(m => !m.StartsWith("S|")).ToList();
    }
}
