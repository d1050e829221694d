// Stand-in of the host game's start (assembly_valheim): builds the main scene the way the game's
// scene file holds it (ZNetScene with the game's network prefabs, ObjectDB with the game's items,
// the HUD and the audio manager), wakes it, and spawns the local player.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

public class Game : MonoBehaviour
{
    public static Game? instance;
    public GameObject m_playerPrefab = null!;

    public void Awake() => instance = this;

    /// <summary>Builds and wakes the main scene: the audio manager (up from the game's start scene), network prefabs, then the item database, then the HUD.</summary>
    public static Game StartGame()
    {
        var root = new GameObject("_GameMain");
        root.SetActive(false);
        AudioMan audio = root.AddComponent<AudioMan>();
        audio.m_masterMixer = VanillaContent.CreateMasterMixer();
        ZNetScene scene = root.AddComponent<ZNetScene>();
        ObjectDB db = root.AddComponent<ObjectDB>();
        root.AddComponent<Hud>();
        root.AddComponent<MessageHud>();
        Game game = root.AddComponent<Game>();
        game.m_playerPrefab = VanillaContent.CreatePlayerPrefab();
        scene.m_prefabs.Add(game.m_playerPrefab);
        scene.m_prefabs.AddRange(VanillaContent.CreateScenePrefabs());
        db.m_items.AddRange(VanillaContent.CreateItems());
        if (ZInput.instance == null) ZInput.Initialize();
        root.SetActive(true);
        return game;
    }

    /// <summary>Spawns the player prefab as the local player.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>()!;
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }
}
