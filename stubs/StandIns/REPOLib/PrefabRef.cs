/*
 * Stand-in for REPOLib's prefab reference: names a prefab registered in Resources.
 */
using UnityEngine;

public sealed class PrefabRef
{
    public string PrefabId { get; }
    public string ResourcePath { get; }
    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);

    public PrefabRef(string prefabId, string resourcePath)
    {
        PrefabId = prefabId;
        ResourcePath = resourcePath;
    }
}
