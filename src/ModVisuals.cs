/*
 * Builds materials, textures, icon sprites and meshes from resources embedded in the assembly and
 * caches each by name, with models keyed by name plus UV scale. Surface picks a texture by name
 * prefix. GetOrParseModel reads diffuse colors from the .mtl file, then vertices, faces and marker
 * points from the .obj file. It groups triangles into one submesh per material, builds a separate
 * collision hull, and gets each submesh's material from Surface. Cached objects carry
 * DontUnloadUnusedAsset, and each cache hit is re-checked with Unity's object truthiness, so
 * destroyed entries are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RustyBots;

/// <summary>
/// Shared visual/mesh toolkit for every model the mod builds. Single path for material creation,
/// texture and icon loading, and model loading, so every creation looks identical.
/// Models are embedded OBJ/MTL files parsed in-process with flat-color materials.
/// </summary>
internal static class ModVisuals
{
    // ------------------------------------------------------------------ materials

    private static readonly Dictionary<string, Material> Materials = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by texture name, which is the material name's prefix before the first underscore.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Sprite> Sprites = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed as "name:scale" with two decimals, so one model with two UV scales yields two separate
    /// meshes.
    /// </summary>
    private static readonly Dictionary<string, ParsedModel> Models = new(StringComparer.Ordinal);
    private static Texture2D _fallbackGrain;
    private static Shader _standardShader;

    internal static Shader StandardShader
    {
        get
        {
            // Looks up "Standard" first, then "Diffuse", and caches the result; a null result is
            // looked up again on the next access.
            if (!_standardShader)
            {
                Shader shader = Shader.Find("Standard") ?? Shader.Find("Diffuse");
                _standardShader = shader;
                return shader;
            }

            return _standardShader;
        }
    }

    /// <summary>
    /// Cached material per name. The texture is picked by the name's prefix before the first
    /// underscore, falling back to a neutral grain; glow adds emission.
    /// </summary>
    internal static Material Surface(string name, Color color,
        float metallic = 0.25f, float gloss = 0.22f, bool glow = false)
    {
        // Because the key is the name alone, a later call with the same name but another color or
        // gloss returns the first material unchanged.
        if (Materials.TryGetValue(name, out Material existing) && existing)
            return existing;

        // Example: "steel_light" loads texture "steel"; a name with no underscore uses the whole
        // name.
        string textureName = name.Split('_')[0];
        Texture2D map = LoadTexture(textureName) ?? FallbackGrain();
        var mat = new Material(StandardShader)
        {
            name = "RustyBots_" + name,
            color = color,
            mainTexture = map,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        mat.SetFloat("_Metallic", metallic);
        mat.SetFloat("_Glossiness", gloss);
        if (glow)
        {
            mat.EnableKeyword("_EMISSION");
            // Emission is the base color scaled by 2.2.
            mat.SetColor("_EmissionColor", color * 2.2f);
        }
        return Materials[name] = mat;
    }

    // ------------------------------------------------------------------ textures

    internal static Texture2D LoadTexture(string name)
    {
        if (Textures.TryGetValue(name, out Texture2D existing) && existing) return existing;
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RustyBots.Assets.tex." + name + ".png");
        // A missing resource returns null and is not cached, so each call tries again; Surface
        // then uses the grain texture.
        if (stream == null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The 2×2 size is a placeholder that LoadImage replaces. Point filtering with Repeat suits
        // tiled surface textures.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "RustyBots_Tex_" + name,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        // An undecodable image returns null and is not cached.
        if (!ImageConversion.LoadImage(tex, memory.ToArray())) return null;
        return Textures[name] = tex;
    }

    internal static Sprite LoadIcon(string iconName)
    {
        if (Sprites.TryGetValue(iconName, out Sprite existing) && existing) return existing;
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RustyBots.Assets.icons." + iconName + ".png");
        if (stream == null) return null;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // Icons use bilinear filtering and clamping because they are shown whole, not tiled.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "RustyBots_Icon_" + iconName,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        if (!ImageConversion.LoadImage(tex, memory.ToArray())) return null;
        // Pivot at the center, 100 pixels per unit.
        Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
            new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "RustyBots_Sprite_" + iconName;
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return Sprites[iconName] = sprite;
    }

    private static Texture2D FallbackGrain()
    {
        if (_fallbackGrain) return _fallbackGrain;
        _fallbackGrain = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        // The fixed seed gives the same grain every run, with shades from 0.8 to 1.0.
        var rng = new System.Random(19);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                float shade = 0.8f + (float)rng.NextDouble() * 0.2f;
                _fallbackGrain.SetPixel(x, y, new Color(shade, shade, shade, 1f));
            }
        }
        _fallbackGrain.Apply();
        return _fallbackGrain;
    }

    // ------------------------------------------------------------------ models

    private sealed class ParsedModel
    {
        public Mesh VisualMesh;
        public Mesh CollisionHull;
        public Material[] SubmeshMaterials = Array.Empty<Material>();
        /// <summary>
        /// Marker name to local point, taken from mk_ objects rather than built as geometry.
        /// </summary>
        public Dictionary<string, Vector3> Markers = new(StringComparer.Ordinal);
    }

    /// <summary>Adds the model as a child of <paramref name="parent"/> and returns a copy of its
    /// named marker points.</summary>
    internal static Dictionary<string, Vector3> AttachModel(string modelName, Transform parent,
        bool addMeshCollider, float uvScale, out GameObject modelObject)
    {
        ParsedModel model = GetOrParseModel(modelName, uvScale);
        modelObject = new GameObject("Model_" + modelName);
        modelObject.transform.SetParent(parent, false);
        // Mesh and materials are shared assets, so editing them changes every attached copy of
        // this model.
        modelObject.AddComponent<MeshFilter>().sharedMesh = model.VisualMesh;
        modelObject.AddComponent<MeshRenderer>().sharedMaterials = model.SubmeshMaterials;
        // The collider is added only when a hull with at least one triangle exists.
        if (addMeshCollider && model.CollisionHull != null && model.CollisionHull.vertexCount >= 3)
            modelObject.AddComponent<MeshCollider>().sharedMesh = model.CollisionHull;
        // Returns a copy, so callers can change it without touching the cache.
        return new Dictionary<string, Vector3>(model.Markers, StringComparer.Ordinal);
    }

    private static ParsedModel GetOrParseModel(string modelName, float uvScale)
    {
        string key = string.Format("{0}:{1:F2}", modelName, uvScale);
        if (Models.TryGetValue(key, out ParsedModel cached) && cached.VisualMesh) return cached;

        var colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        // Any Kd line before the first newmtl is stored under "steel_light".
        string currentMaterial = "steel_light";
        foreach (string line in ReadLines("RustyBots.Assets.models." + modelName + ".mtl"))
        {
            // Example: "Kd 0.8 0.1 0.1" sets a red, fully opaque diffuse color for the current
            // material.
            string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2 && tokens[0] == "newmtl")
                currentMaterial = tokens[1];
            else if (tokens.Length >= 4 && tokens[0] == "Kd")
                colors[currentMaterial] = new Color(ParseF(tokens[1]), ParseF(tokens[2]), ParseF(tokens[3]), 1f);
        }

        var positions = new List<Vector3>();
        var submeshes = new Dictionary<string, List<Vector3>>(StringComparer.Ordinal);
        var hull = new List<Vector3>();
        var markers = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        // Faces before any "o" or "usemtl" line belong to an unnamed object using "steel_light".
        string objectName = "";
        string material = "steel_light";
        foreach (string line in ReadLines("RustyBots.Assets.models." + modelName + ".obj"))
        {
            string[] tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) continue;
            switch (tokens[0])
            {
                case "o":
                    if (tokens.Length >= 2) objectName = tokens[1];
                    break;
                case "v":
                    // Y and Z are swapped into Unity's axes
                    if (tokens.Length >= 4)
                        positions.Add(new Vector3(ParseF(tokens[1]), ParseF(tokens[3]), ParseF(tokens[2])));
                    break;
                case "usemtl":
                    if (tokens.Length >= 2) material = tokens[1];
                    break;
                case "f":
                    if (tokens.Length < 4) break;
                    if (objectName.StartsWith("mk_", StringComparison.Ordinal))
                    {
                        // marker objects contribute a named point, not geometry
                        Vector3 point = positions[ParseFaceIndex(tokens[1], positions.Count)];
                        // Example: "mk_hand.001" yields marker "hand".
                        string markerName = objectName.Split('.')[0].Substring(3);
                        // A repeated marker name is averaged with the prior value, so three points
                        // p1, p2 and p3 give ((p1+p2)/2+p3)/2, not their mean.
                        markers[markerName] = markers.TryGetValue(markerName, out Vector3 prior)
                            ? (prior + point) * 0.5f
                            : point;
                        break;
                    }

                    // Polygons are fanned from the first vertex. Example: face 1 2 3 4 gives
                    // triangles (1,2,3) and (1,3,4), stored as (1,3,2) and (1,4,3).
                    int first = ParseFaceIndex(tokens[1], positions.Count);
                    for (int k = 2; k < tokens.Length - 1; k++)
                    {
                        int second = ParseFaceIndex(tokens[k], positions.Count);
                        int third = ParseFaceIndex(tokens[k + 1], positions.Count);
                        // the axis swap mirrors the mesh, so the winding is reversed
                        Vector3 a = positions[first];
                        Vector3 b = positions[third];
                        Vector3 c = positions[second];
                        if (!submeshes.TryGetValue(material, out List<Vector3> tris))
                            submeshes[material] = tris = new List<Vector3>();
                        tris.Add(a);
                        tris.Add(b);
                        tris.Add(c);
                        // Objects with "nc_" anywhere in their name are drawn but left out of the
                        // collision hull.
                        if (!objectName.Contains("nc_", StringComparison.Ordinal))
                        {
                            hull.Add(a);
                            hull.Add(b);
                            hull.Add(c);
                        }
                    }
                    break;
            }
        }

        // 32-bit indices allow more than 65535 vertices.
        var mesh = new Mesh
        {
            name = "RustyBots_Mesh_" + modelName,
            indexFormat = IndexFormat.UInt32,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        // Every triangle has its own three vertices, so RecalculateNormals gives flat shading. The
        // submeshes are concatenated in the dictionary's order, which the loop below repeats to
        // compute offsets.
        List<Vector3> verts = submeshes.Values.SelectMany(list => list).ToList();
        mesh.SetVertices(verts);
        mesh.SetUVs(0, ComputeBoxUvs(verts, uvScale));
        mesh.subMeshCount = submeshes.Count;
        var materials = new Material[submeshes.Count];
        int offset = 0;
        int index = 0;
        foreach (KeyValuePair<string, List<Vector3>> pair in submeshes)
        {
            string matName = pair.Key;
            List<Vector3> tris = pair.Value;
            // Example: a first submesh of 6 vertices uses indices 0–5, and the next starts at 6.
            mesh.SetTriangles(Enumerable.Range(offset, tris.Count).ToArray(), index);
            offset += tris.Count;

            // Materials without a Kd entry get a neutral gray.
            Color color = colors.TryGetValue(matName, out Color found) ? found : new Color(0.6f, 0.63f, 0.68f);
            bool glow = matName.Contains("glow", StringComparison.Ordinal) ||
                        matName.StartsWith("screen", StringComparison.Ordinal);
            // Example: "steel_plate" is metallic (0.72), while "steel_rubber" is not (0.12).
            bool metal = (matName.StartsWith("chrome", StringComparison.Ordinal) ||
                          matName.StartsWith("steel", StringComparison.Ordinal) ||
                          matName.StartsWith("brass", StringComparison.Ordinal)) &&
                         !matName.Contains("rubber", StringComparison.Ordinal);
            float metallic = metal ? 0.72f : 0.12f;
            // Gloss is 0.55 for chrome, 0.08 for grit or rust, and 0.25 for everything else.
            float gloss = matName.StartsWith("chrome", StringComparison.Ordinal) ? 0.55f
                : matName.StartsWith("grit", StringComparison.Ordinal) ||
                  matName.StartsWith("rust", StringComparison.Ordinal) ? 0.08f
                : 0.25f;
            // Surface caches by material name, so models sharing a material name share the first
            // one built, with its color.
            materials[index] = Surface(matName, color, metallic, gloss, glow);
            index++;
        }
        // Normals and bounds are computed after all vertices and triangles are set.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        Mesh hullMesh = null;
        // With no hull triangles, CollisionHull stays null and AttachModel adds no collider.
        if (hull.Count >= 3)
        {
            hullMesh = new Mesh
            {
                name = "RustyBots_Hull_" + modelName,
                indexFormat = IndexFormat.UInt32,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            hullMesh.SetVertices(hull);
            hullMesh.SetTriangles(Enumerable.Range(0, hull.Count).ToArray(), 0);
            hullMesh.RecalculateNormals();
            hullMesh.RecalculateBounds();
        }

        return Models[key] = new ParsedModel
        {
            VisualMesh = mesh,
            SubmeshMaterials = materials,
            CollisionHull = hullMesh,
            Markers = markers
        };
    }

    /// <summary>Box-projected UVs: each triangle is projected onto the plane its normal faces most.</summary>
    private static List<Vector2> ComputeBoxUvs(List<Vector3> verts, float scale)
    {
        var uvs = new List<Vector2>(verts.Count);
        // The largest normal component picks the projection plane; ties favor Y, then X. Example:
        // normal (0,1,0) uses (x, z). A uvScale of 2 tiles the texture twice as often.
        for (int t = 0; t + 2 < verts.Count; t += 3)
        {
            Vector3 normal = Vector3.Cross(verts[t + 1] - verts[t], verts[t + 2] - verts[t]);
            float ax = Mathf.Abs(normal.x);
            float ay = Mathf.Abs(normal.y);
            float az = Mathf.Abs(normal.z);
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = verts[t + k] * scale;
                if (ay >= ax && ay >= az)
                    uvs.Add(new Vector2(p.x, p.z));
                else if (ax >= az)
                    uvs.Add(new Vector2(p.z, p.y));
                else
                    uvs.Add(new Vector2(p.x, p.y));
            }
        }
        return uvs;
    }

    private static int ParseFaceIndex(string token, int count)
    {
        int value = int.Parse(token.Split('/')[0], CultureInfo.InvariantCulture);
        // OBJ indices are 1-based, and negative ones count back from the end. Example: "3/1/2"
        // gives 2, and "-1" with 10 positions gives 9.
        return value <= 0 ? count + value : value - 1;
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same in every locale.
    /// </summary>
    private static float ParseF(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static string[] ReadLines(string resourceName)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                              ?? throw new FileNotFoundException("Embedded resource not found: " + resourceName);
        using var reader = new StreamReader(stream);
        // Trim removes the trailing '\r' of CRLF line endings left by splitting on '\n'.
        return reader.ReadToEnd().Split('\n').Select(line => line.Trim()).ToArray();
    }
}
