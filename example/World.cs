using System.IO;
using BepInEx;
using CalviRio.PlanetCrafterTeleport;
using SpaceCraft;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Example
{
    // The small world of the start: a player on planet Prime in save Survival-1, the game's
    // managers and input map, flat ground, a rock, and one streamed sector with a far-switched
    // ledge. Add() then loads the plug-in as BepInEx would.
    public static class World
    {
        public const string Save = "Survival-1";
        public const uint Seed = 12345;

        public static PlayerMainController Player;
        public static PlanetData Planet;
        public static WindowsHandler Windows;

        public static void Build(string dir)
        {
            EngineHost.Reset(1920, 1080);
            Paths.ConfigPath = dir;
            Paths.CachePath = Path.Combine(dir, "cache");
            Application.persistentDataPath = Path.Combine(dir, "saves");
            Directory.CreateDirectory(Application.persistentDataPath);
            string saveFile = Path.Combine(Application.persistentDataPath, Save + ".json");
            if (!File.Exists(saveFile)) File.WriteAllText(saveFile, "{}");

            var input = new InputActionAsset();
            InputActionMap play = input.AddActionMap("PlayerMovable");
            play.AddAction("jump", "<Keyboard>/space");
            play.AddAction("jump", "<Gamepad>/buttonSouth");
            play.AddAction("openInventory", "<Keyboard>/tab");
            play.AddAction("openMap", "<Keyboard>/m");
            play.AddAction("toggleFlashlight", "<Keyboard>/f");
            input.AddActionMap("Windows").AddAction("close", "<Gamepad>/buttonEast");

            var managers = new GameObject("Managers");
            Planet = new PlanetData { id = "Prime" };
            var loader = managers.AddComponent<PlanetLoader>();
            loader.planet = Planet;
            Windows = managers.AddComponent<WindowsHandler>();
            var saves = managers.AddComponent<SavedDataHandler>();
            saves.saveName = Save;
            var settings = managers.AddComponent<GameSettingsHandler>();
            settings.settings = new JsonableGameState { worldSeed = Seed };
            var pad = managers.AddComponent<WindowsGamepadHandler>();
            pad.InputMap = input;
            var players = managers.AddComponent<PlayersManager>();
            foreach (MonoBehaviour m in new MonoBehaviour[] { loader, Windows, saves, settings, pad, players, managers.AddComponent<MeshOccluderHandler>() })
                Managers.Register(m);

            var body = new GameObject("Player");
            var controller = body.AddComponent<CharacterController>();
            controller.height = 2f; controller.radius = 0.5f; controller.center = new Vector3(0f, 1f, 0f);
            controller.skinWidth = 0.08f; controller.slopeLimit = 45f;
            body.AddComponent<PlayerCanAct>();
            body.AddComponent<PlayerInputDispatcher>().inputMap = input;
            Player = body.AddComponent<PlayerMainController>();
            // Off the origin, which the panel reads as no player at all.
            body.transform.position = new Vector3(10f, 0f, 10f);
            players.activePlayer = Player;

            Box("Ground", new Vector3(0f, -5f, 0f), new Vector3(10000f, 10f, 10000f));
            Box("Rock", new Vector3(100f, 10f, 100f), new Vector3(20f, 20f, 20f));

            // The sector's scene loads only when asked; it brings a ledge at y 30 that switches
            // itself off far from the player, so it is off until something wakes it.
            var sector = new GameObject("Sector-Canyon").AddComponent<Sector>();
            BoxCollider area = Box("Sector-Canyon-Enter", new Vector3(400f, 50f, 400f), new Vector3(100f, 200f, 100f));
            area.isTrigger = true;
            SectorEnter enter = area.gameObject.AddComponent<SectorEnter>();
            enter.sector = sector; enter.collider = area;
            sector.Loaded = () =>
            {
                BoxCollider ledge = Box("Ledge", new Vector3(400f, 29.5f, 400f), new Vector3(20f, 1f, 20f));
                ledge.gameObject.sceneName = sector.gameObject.name;
                ledge.gameObject.AddComponent<PerformancerDisableIfFarAway>().disableIfPlayerIsFarerThan = 50f;
                ledge.gameObject.SetActive(false);
            };
        }

        static BoxCollider Box(string name, Vector3 centre, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = centre;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            return box;
        }

        // As BepInEx does: the plug-in is a component on a GameObject of its own.
        public static Plugin Add() { return new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }
    }
}
