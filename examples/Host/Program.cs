// The host's part and no more: plays the BepInEx loader (adds the mod's Plugin to a GameObject) and
// the game (a player's camera tagged MainCamera, one monster, one door), runs frames at about 60 per
// second and turns typed lines into what a player and the game would do. Its command line is the
// game's, which the mod reads for its settings.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using SirenHeadMultiplayer;
using UnityEngine;

var player = new GameObject("Player") { tag = "MainCamera" }; player.AddComponent<Camera>();
player.transform.position = new Vector3(0f, 1.6f, 0f);
var monster = new GameObject("SirenHead").AddComponent<SirenHeadHandler>(); monster.transform.position = new Vector3(40f, 0f, 40f);
var door = new GameObject("Door").AddComponent<InteractableHandler>(); door.transform.SetParent(new GameObject("House").transform, false);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var lines = new BlockingCollection<string>();
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Add(line); lines.Add("quit"); }) { IsBackground = true }.Start();
Vector3 walkTo = player.transform.position; float yaw = 0f, pitch = 0f;
float Number(string[] words, int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
for (bool running = true; running && Application.Step(1f / 60f); Thread.Sleep(16))
{
    while (lines.TryTake(out var line))
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "walk": walkTo = new Vector3(Number(words, 1), 1.6f, Number(words, 2)); break;
            case "look": pitch = Number(words, 1); break;
            case "use": door.interact(); break;
            case "siren": monster.transform.position = new Vector3(Number(words, 1), 0f, Number(words, 2)); break;
            case "caught": monster.jumpscare_player(); break;
            case "who":
                foreach (var nameTag in UnityEngine.Object.FindObjectsOfType<TextMesh>())
                    Console.WriteLine(nameTag.text + " at " + nameTag.transform.parent.position + ", flashlight towards " +
                        nameTag.transform.parent.GetComponentInChildren<Light>().transform.forward);
                break;
            case "quit": running = false; break;
            default: Console.WriteLine("walk X Z | look PITCH | use | siren X Z | caught | who | quit"); break;
        }
    }
    // The player walks at 1.4 units per second, facing the way it goes.
    var way = walkTo - player.transform.position;
    if (way.magnitude > 1e-3f) yaw = Mathf.Atan2(way.x, way.z) * Mathf.Rad2Deg;
    player.transform.position += way * Mathf.Min(1f, 1.4f / 60f / way.magnitude);
    player.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
}
