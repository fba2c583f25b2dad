// Stand-in only (not a game type): starts the game's world singletons in the order the game starts them, so the
// Awake methods the mod patches run as they do in the game, and ends them again. The host and the tests call it
// after the plugin has loaded, with the world's item and networked prefabs (kept under an inactive holder).
using System.Collections.Generic;
using UnityEngine;

public static class GameBoot
{
    static readonly List<GameObject> s_objects = new List<GameObject>();

    public static void Start(IEnumerable<GameObject> itemPrefabs, IEnumerable<GameObject> netPrefabs)
    {
        // The language is set up when the game's menu starts.
        Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
        Make<ObjectDB>("_ObjectDB", db => db.m_items.AddRange(itemPrefabs));
        Make<ZNetScene>("_NetScene", scene => scene.m_prefabs.AddRange(netPrefabs));
        Make<ZNet>("_ZNet", null);
        Make<ZoneSystem>("_ZoneSystem", null);
        Make<EnvMan>("_EnvMan", null);
        Make<Game>("_Game", null);
        Make<Hud>("_Hud", null);
        Make<MessageHud>("_MessageHud", null);
        Make<Console>("_Console", null);
        Make<Chat>("_Chat", null);
        Make<TextInput>("_TextInput", null);
        Make<Menu>("_Menu", null);
        Make<Minimap>("_Minimap", null);
        Make<InventoryGui>("_InventoryGui", null);
        Make<StoreGui>("_StoreGui", null);
    }

    // The fields are set before the object wakes, as a scene object's are.
    static T Make<T>(string name, System.Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        setup?.Invoke(component);
        go.SetActive(true);
        s_objects.Add(go);
        return component;
    }

    // Leaving the world: its objects are destroyed at the end of the frame, ZNet first.
    public static void Quit()
    {
        if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject);
        foreach (GameObject go in s_objects) Object.Destroy(go);
        s_objects.Clear();
    }
}
