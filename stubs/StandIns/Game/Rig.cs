/*
 * Stand-in for the host game's player prefab: builds a PlayerAvatar and its whole rig in code.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace StandIns
{
    public static class PlayerRig
    {
        /// <summary>
        /// In this stub every visible part is a plain box, in place of the modelled meshes of the
        /// prefab the header names: eight shared corners and twelve triangles, with no normals or
        /// UVs set.
        /// </summary>
        public static Mesh Box(Vector3 size)
        {
            Vector3 e = size * 0.5f;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            var mesh = new Mesh { name = "Box" };
            mesh.SetVertices(v);
            mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // The game's body shader has _AlbedoColor and _FresnelColor besides the standard colour, emission and gloss.
        public static Material Mat(string name, Color albedo, Color emission, float glossiness = 0.4f)
        {
            var m = new Material(Shader.Find("Semibot Body") ?? Shader.Find("Standard")) { name = name };
            m.SetColor("_AlbedoColor", albedo);
            m.SetColor("_Color", albedo);
            m.SetColor("_EmissionColor", emission);
            m.SetColor("_FresnelColor", albedo * 0.6f);
            m.SetFloat("_Glossiness", glossiness);
            return m;
        }

        private static GameObject Node(Transform parent, string name, Vector3 localPosition, bool active = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.SetActive(active);
            return go;
        }

        private static MeshRenderer MeshNode(Transform parent, string name, Vector3 localPosition, Vector3 size, Material material, bool active = true)
        {
            GameObject go = Node(parent, name, localPosition, active);
            go.AddComponent<MeshFilter>().sharedMesh = Box(size);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            return r;
        }

        // A mesh under its own joint.
        private static Transform Joint(Transform parent, string joint, Vector3 jointPosition, string mesh, Vector3 meshOffset, Vector3 size, Material material)
        {
            Transform j = Node(parent, joint, jointPosition).transform;
            MeshNode(j, mesh, meshOffset, size, material);
            return j;
        }

        public static PlayerAvatar Local;

        // The local player's avatar is built once and kept across levels (DontDestroyOnLoad): it leaves the player list
        // when a scene loads and is spawned again, whole, when a run or shop level is populated.
        private static void Leave()
        {
            if (!Local) return;
            Local.gameObject.SetActive(false);
            if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(Local);
        }

        private static PlayerAvatar Enter(PlayerAvatar a, Vector3 position, Quaternion rotation)
        {
            a.deadSet = a.isDisabled = a.isTumbling = false;
            a.playerHealth.health = a.playerHealth.maxHealth;
            a.playerDeathHead.triggered = false;
            a.playerDeathHead.gameObject.SetActive(false);
            a.flashlightController.hideFlashlight = false;
            a.playerAvatarVisuals.playerAvatarRightArm.grabberClawParent.gameObject.SetActive(true);
            a.gameObject.SetActive(true);
            a.Spawn(position, rotation, false);
            if (GameDirector.instance) GameDirector.instance.PlayerList.Add(a);
            return a;
        }

        public static PlayerAvatar Build(string steamId, string playerName, bool isLocal, Vector3 position, Quaternion rotation, int colorIndex, int ownerActor = 0)
        {
            // A later local build returns the kept avatar through Enter, so in this stub only the
            // position and rotation of that call take effect; the name, Steam id, colour and owner
            // passed then are ignored.
            if (isLocal && Local) return Enter(Local, position, rotation);
            var root = new GameObject("Player Avatar - " + playerName);
            root.SetActive(false);
            int layer = LayerMask.NameToLayer("Player");
            if (layer >= 0) root.layer = layer;
            root.transform.SetPositionAndRotation(position, rotation);
            var view = root.AddComponent<PhotonView>();
            view.ownerActorNr = ownerActor;
            var avatar = root.AddComponent<PlayerAvatar>();
            avatar.steamID = steamId;
            avatar.playerName = playerName;
            avatar.isLocal = isLocal;
            avatar.photonView = view;
            avatar.playerHealth = root.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            avatar.playerCosmetics = root.AddComponent<PlayerCosmetics>();
            avatar.playerCosmetics.colorsEquipped[5] = colorIndex;

            Color bodyColor = MetaManager.instance && colorIndex < MetaManager.instance.colors.Count ? MetaManager.instance.colors[colorIndex].color : new Color(0.88f, 0.58f, 0.14f);
            Material body = Mat("Player Body", bodyColor, bodyColor * 0.1f), head = Mat("Player Head", bodyColor, bodyColor * 0.1f);
            Material eye = Mat("Player Eye", Color.white, Color.white * 0.3f, 0.9f), pupil = Mat("Player Pupil", Color.black, Color.black, 0.9f);
            Material metal = Mat("Player Metal", Color.gray, Color.black, 0.7f), cosmetic = Mat("Cosmetic", new Color(0.3f, 0.2f, 0.6f), Color.black);

            GameObject visualsGo = Node(root.transform, "Visuals", Vector3.zero);
            var visuals = visualsGo.AddComponent<PlayerAvatarVisuals>();
            visuals.playerAvatar = avatar;
            avatar.playerAvatarVisuals = visuals;
            visuals.localVisibility = isLocal ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
            GameObject meshParent = Node(visualsGo.transform, "ANIM Mesh", Vector3.zero);
            visuals.meshParent = meshParent;

            Transform bot = Joint(meshParent.transform, "code_body_bot", new Vector3(0f, 0.55f, 0f), "mesh_body_bot", Vector3.zero, new Vector3(0.42f, 0.3f, 0.32f), body);
            Joint(bot, "code_leg_l", new Vector3(-0.12f, -0.18f, 0f), "mesh_leg_l", new Vector3(0f, -0.18f, 0f), new Vector3(0.13f, 0.36f, 0.13f), body);
            Joint(bot, "code_leg_r", new Vector3(0.12f, -0.18f, 0f), "mesh_leg_r", new Vector3(0f, -0.18f, 0f), new Vector3(0.13f, 0.36f, 0.13f), body);
            Transform top = Joint(bot, "code_body_top", new Vector3(0f, 0.3f, 0f), "mesh_body_top", Vector3.zero, new Vector3(0.46f, 0.34f, 0.34f), body);
            MeshNode(top, "mesh_body_top_sphere", Vector3.zero, new Vector3(0.44f, 0.36f, 0.36f), body, false);
            MeshNode(top, "mesh_body_top_flat", Vector3.zero, new Vector3(0.48f, 0.3f, 0.3f), body, false);

            Transform armL = Joint(top, "code_arm_l", new Vector3(-0.3f, 0.1f, 0f), "mesh_arm_l", new Vector3(0f, -0.2f, 0f), new Vector3(0.11f, 0.4f, 0.11f), body);
            GameObject flashlight = Node(armL, "Flashlight", new Vector3(0f, -0.38f, 0.08f));
            var fc = flashlight.AddComponent<FlashlightController>();
            fc.playerAvatar = avatar;
            fc.spotlight = Node(flashlight.transform, "Spotlight", Vector3.zero).AddComponent<Light>();
            fc.spotlight.type = LightType.Spot;
            fc.halo = Node(flashlight.transform, "Halo", Vector3.zero).AddComponent<Light>();
            fc.mesh = MeshNode(flashlight.transform, "flashlight_mesh", Vector3.zero, new Vector3(0.05f, 0.05f, 0.12f), metal);
            fc.meshShadows = MeshNode(flashlight.transform, "flashlight_mesh_shadows", Vector3.zero, new Vector3(0.05f, 0.05f, 0.12f), metal);
            avatar.flashlightController = fc;

            Transform armR = Joint(top, "code_arm_r", new Vector3(0.3f, 0.1f, 0f), "mesh_arm_r", new Vector3(0f, -0.2f, 0f), new Vector3(0.11f, 0.4f, 0.11f), body);
            var rightArm = armR.gameObject.AddComponent<PlayerAvatarRightArm>();
            GameObject claw = Node(armR, "Grabber Claw", new Vector3(0f, -0.42f, 0.04f));
            MeshNode(claw.transform, "grabber_claw", Vector3.zero, new Vector3(0.1f, 0.08f, 0.1f), metal);
            rightArm.grabberClawParent = claw.transform;
            rightArm.grabberLight = Node(claw.transform, "Grabber Light", Vector3.zero).AddComponent<Light>();
            visuals.playerAvatarRightArm = rightArm;

            Transform headUp = Node(top, "code_head", new Vector3(0f, 0.3f, 0f)).transform;
            visuals.headUpTransform = headUp;
            Joint(headUp, "code_head_top", new Vector3(0f, 0.12f, 0f), "mesh_head_top", Vector3.zero, new Vector3(0.36f, 0.2f, 0.34f), head);
            Transform headBot = Joint(headUp, "code_head_bot", Vector3.zero, "mesh_head_bot_sphere", Vector3.zero, new Vector3(0.34f, 0.16f, 0.32f), head);
            MeshNode(headBot, "mesh_head_bot_flat", Vector3.zero, new Vector3(0.36f, 0.12f, 0.32f), head, false);
            Joint(headUp, "code_eye_l", new Vector3(-0.08f, 0.06f, 0.17f), "mesh_eye_l", Vector3.zero, new Vector3(0.08f, 0.08f, 0.02f), eye);
            Joint(headUp, "code_eye_r", new Vector3(0.08f, 0.06f, 0.17f), "mesh_eye_r", Vector3.zero, new Vector3(0.08f, 0.08f, 0.02f), eye);
            Joint(headUp, "code_pupil_l", new Vector3(-0.08f, 0.06f, 0.18f), "mesh_pupil_l", Vector3.zero, new Vector3(0.03f, 0.03f, 0.01f), pupil);
            Joint(headUp, "code_pupil_r", new Vector3(0.08f, 0.06f, 0.18f), "mesh_pupil_r", Vector3.zero, new Vector3(0.03f, 0.03f, 0.01f), pupil);
            Joint(headUp, "code_eyelid_upper", new Vector3(0f, 0.1f, 0.175f), "eyelid_upper_mesh", Vector3.zero, new Vector3(0.26f, 0.03f, 0.02f), head);
            Joint(headUp, "code_eyelid_lower", new Vector3(0f, 0.02f, 0.175f), "eyelid_lower_mesh", Vector3.zero, new Vector3(0.26f, 0.03f, 0.02f), head);

            PlayerCosmetics cosmetics = avatar.playerCosmetics;
            GameObject hat = Node(headUp, "Cosmetic Head", new Vector3(0f, 0.26f, 0f));
            MeshNode(hat.transform, "cosmetic_hat", Vector3.zero, new Vector3(0.3f, 0.1f, 0.3f), cosmetic);
            cosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent { parent = hat, cosmeticType = SemiFunc.CosmeticType.Head });
            GameObject band = Node(armL, "Cosmetic Arm L", new Vector3(0f, -0.1f, 0f));
            MeshNode(band.transform, "cosmetic_band_l", Vector3.zero, new Vector3(0.13f, 0.05f, 0.13f), cosmetic);
            cosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent { parent = band, cosmeticType = SemiFunc.CosmeticType.ArmLRight });
            cosmetics.playerCrown = Node(headUp, "Crown", new Vector3(0f, 0.3f, 0f), false);
            MeshNode(cosmetics.playerCrown.transform, "crown", Vector3.zero, new Vector3(0.2f, 0.08f, 0.2f), Mat("Crown", Color.yellow, Color.black));

            avatar.localCamera = Node(root.transform, "Local Camera", new Vector3(0f, 1.45f, 0f)).AddComponent<PlayerLocalCamera>();
            avatar.localCamera.playerAvatar = avatar;
            avatar.physGrabber = Node(root.transform, "Grabber", Vector3.zero).AddComponent<PhysGrabber>();
            avatar.physGrabber.playerAvatar = avatar;
            GameObject tumbleGo = Node(root.transform, "Tumble", new Vector3(0f, 0.6f, 0f));
            avatar.tumble = tumbleGo.AddComponent<PlayerTumble>();
            avatar.tumble.playerAvatar = avatar;
            var tumbleCollider = tumbleGo.AddComponent<BoxCollider>();
            tumbleCollider.size = new Vector3(0.5f, 1.2f, 0.4f);
            tumbleCollider.enabled = false;
            avatar.tumble.colliders.Add(tumbleCollider);
            GameObject collision = Node(root.transform, "Collision", new Vector3(0f, 0.8f, 0f));
            avatar.playerAvatarCollision = collision.AddComponent<PlayerAvatarCollision>();
            var box = collision.AddComponent<BoxCollider>();
            box.size = new Vector3(0.5f, 1.6f, 0.4f);
            avatar.playerAvatarCollision.Collider = box;

            GameObject deathHead = Node(root.transform, "Player Death Head", new Vector3(0f, 1.15f, 0f), false);
            deathHead.AddComponent<Rigidbody>();
            avatar.playerDeathHead = deathHead.AddComponent<PlayerDeathHead>();
            avatar.playerDeathHead.playerAvatar = avatar;
            avatar.playerDeathHead.physGrabObject = deathHead.AddComponent<PhysGrabObject>();
            MeshNode(deathHead.transform, "death_head", Vector3.zero, new Vector3(0.36f, 0.36f, 0.34f), head);

            if (isLocal)
            {
                var controller = root.AddComponent<PlayerController>();
                controller.playerAvatarScript = avatar;
                controller.CollisionController = root.AddComponent<PlayerCollision>();
                var cc = root.AddComponent<CharacterController>();
                cc.height = 1.6f;
                cc.radius = 0.3f;
                cc.center = new Vector3(0f, 0.8f, 0f);
                controller.col = cc;
            }
            if (isLocal)
            {
                Local = avatar;
                Object.DontDestroyOnLoad(root);
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, _) => Leave();
            }
            root.SetActive(true);
            if (GameDirector.instance) GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }
    }
}
