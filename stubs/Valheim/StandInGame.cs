// Stand-in for Valheim's start-up once a world is loaded (game not available here): the game's managers, its prefabs, a camera, the ground and the local player.
using System.Collections.Generic;
using UnityEngine;

public static class StandInGame
{
    private static bool s_started;

    public static void Start()
    {
        if (s_started) return;
        s_started = true;
        new ZDOMan();
        GameObject main = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(main);
        main.AddComponent<ZNet>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        ObjectDB db = main.AddComponent<ObjectDB>();

        ZNetView.m_forceDisableInit = true;   // prefabs get no ZDO
        List<GameObject> prefabs;
        try { prefabs = StandInContent.Build(); }
        finally { ZNetView.m_forceDisableInit = false; }
        foreach (GameObject prefab in prefabs)
        {
            scene.AddPrefab(prefab);
            if (prefab.GetComponent<ItemDrop>() != null) db.m_items.Add(prefab);
        }
        db.UpdateRegisters();

        GameObject gui = new GameObject("_GameGui");
        Object.DontDestroyOnLoad(gui);
        gui.AddComponent<Chat>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<InventoryGui>();

        GameObject camera = new GameObject("Main Camera");
        Object.DontDestroyOnLoad(camera);
        camera.tag = "MainCamera";
        camera.transform.position = new Vector3(0f, 3f, -6f);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        // The ground is one flat box whose top lies at height 0 (center -5, height 10); the game's
        // terrain is built from heightmaps instead.
        GameObject ground = new GameObject("Ground");
        Object.DontDestroyOnLoad(ground);
        ground.layer = LayerMask.NameToLayer("terrain");
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -5f, 0f);
        box.size = new Vector3(4000f, 10f, 4000f);

        GameObject playerPrefab = scene.GetPrefab("Player");
        GameObject playerObject = playerPrefab != null
            ? Object.Instantiate(playerPrefab, Vector3.zero, Quaternion.identity)
            : new GameObject("Player").AddComponent<Player>().gameObject;
        Object.DontDestroyOnLoad(playerObject);
        if (Player.m_localPlayer == null) Player.m_localPlayer = playerObject.GetComponent<Player>();
    }
}
