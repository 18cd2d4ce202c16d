/*
 * Stand-in for the host game's world: persistent managers, Resources donors and the objects of each
 * level.
 */
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace StandIns
{
    public static class GameWorld
    {
        public static string LocalSteamId = "76561190000000001", LocalName = "Semibot";

        public static void Boot()
        {
            Persistent("Run Manager", typeof(RunManager));
            Persistent("Game Manager", typeof(GameManager));
            Persistent("Game Director", typeof(GameDirector));
            Persistent("Stats Manager", typeof(StatsManager));
            Persistent("Meta Manager", typeof(MetaManager));
            Persistent("Network Manager", typeof(NetworkManager));
            Persistent("Chat Manager", typeof(ChatManager));
            Persistent("Inventory", typeof(Inventory));
            Persistent("Main Camera", typeof(Camera), typeof(CameraPosition), typeof(CameraAim)).tag = "MainCamera";
            GameObject menu = Persistent("Menu Manager", typeof(RectTransform), typeof(Canvas), typeof(MenuManager));
            ((RectTransform)menu.transform).sizeDelta = new Vector2(1920f, 1080f);
            GameObject console = Persistent("Debug Console", typeof(RectTransform), typeof(DebugConsoleUI));
            var ui = console.GetComponent<DebugConsoleUI>();
            ui.enableObject = UiChild(console.transform, "Console Window");
            ui.enableObject.SetActive(false);
            ui.responseText = Text(ui.enableObject.transform, "Response", "", Vector2.zero);
            RegisterDonors();
            RunManager.instance.LoadLevel(RunManager.ChangeLevelType.MainMenu);
        }

        private static GameObject Persistent(string name, params System.Type[] components)
        {
            var go = new GameObject(name, components);
            Object.DontDestroyOnLoad(go);
            return go;
        }

        internal static GameObject UiChild(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static TextMeshProUGUI Text(Transform parent, string name, string text, Vector2 position)
        {
            GameObject go = UiChild(parent, name);
            ((RectTransform)go.transform).anchoredPosition = position;
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        // Prefabs the game loads by path; inactive templates under an inactive holder, so their scripts never run.
        private static void RegisterDonors()
        {
            var holder = new GameObject("Resources");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            var eraser = new GameObject("Valuable Arctic Eraser", typeof(PhotonView), typeof(PhotonTransformView), typeof(Rigidbody), typeof(ValuableObject),
                typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector), typeof(RoomVolumeCheck));
            eraser.transform.SetParent(holder.transform, false);
            var valuable = eraser.GetComponent<ValuableObject>();
            valuable.volumeType = ValuableVolume.Type.Tiny;
            valuable.valuePreset = ScriptableObject.CreateInstance<Value>();
            valuable.valuePreset.name = "Value Tiny";
            valuable.valuePreset.valueMin = 200f;
            valuable.valuePreset.valueMax = 400f;
            valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
            valuable.durabilityPreset.fragility = 50f;
            valuable.durabilityPreset.durability = 100f;
            valuable.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
            valuable.physAttributePreset.mass = 0.5f;
            Model(eraser, "Eraser Mesh", new Vector3(0.12f, 0.06f, 0.2f), Color.white);
            Child(eraser, "Collider", Vector3.zero).AddComponent<PhysGrabObjectCollider>().gameObject.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.06f, 0.2f);
            Resources.Register("Valuables/01 Tiny/Valuable Arctic Eraser", eraser);

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "Item Health Pack Small";
            item.itemName = "Small Health Pack";
            item.description = "Heals 25 health.";
            item.itemType = SemiFunc.itemType.healthPack;
            item.itemVolume = SemiFunc.itemVolume.small;
            item.colorPreset = ScriptableObject.CreateInstance<ColorPresets>();
            item.colorPreset.name = "Color Preset Health";
            item.value = ScriptableObject.CreateInstance<Value>();
            item.value.valueMin = 1000f;
            item.value.valueMax = 1500f;
            item.maxAmount = 10;
            item.maxAmountInShop = 4;
            Resources.Register("ScriptableObjects/Item Health Pack Small", item);

            var pack = new GameObject("Item Health Pack Small", typeof(PhotonView), typeof(Rigidbody), typeof(PhysGrabObject), typeof(ItemAttributes),
                typeof(ItemToggle), typeof(ItemEquippable), typeof(ItemHealthPack));
            pack.transform.SetParent(holder.transform, false);
            pack.GetComponent<ItemAttributes>().item = item;
            Model(pack, "Health Pack Mesh", new Vector3(0.2f, 0.12f, 0.14f), new Color(0.9f, 0.2f, 0.2f));
            Child(pack, "Prop Light", new Vector3(0f, 0.1f, 0f)).AddComponent<PropLight>().gameObject.AddComponent<Light>().intensity = 0.5f;
            Child(pack, "Collider", Vector3.zero).AddComponent<PhysGrabObjectCollider>().gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.12f, 0.14f);
            Resources.Register("Items/Item Health Pack Small", pack);
        }

        internal static MeshRenderer Model(GameObject parent, string name, Vector3 size, Color color)
        {
            GameObject go = Child(parent, name, Vector3.zero);
            go.AddComponent<MeshFilter>().sharedMesh = PlayerRig.Box(size);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = PlayerRig.Mat(name, color, Color.black);
            return r;
        }

        // A new scene; the level generator fills it a few frames later.
        public static void BuildLevel(RunManager.ChangeLevelType level)
        {
            if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Load;
            var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            generator.level = level;
            if (level == RunManager.ChangeLevelType.RunLevel || level == RunManager.ChangeLevelType.Shop) generator.framesLeft = 5;
        }

        public static void Populate(RunManager.ChangeLevelType level)
        {
            if (level == RunManager.ChangeLevelType.MainMenu || level == RunManager.ChangeLevelType.LobbyMenu)
            {
                MenuManager.instance.PageOpenGame(level == RunManager.ChangeLevelType.MainMenu ? MenuPageIndex.Main : MenuPageIndex.Lobby);
                return;
            }
            bool shop = level == RunManager.ChangeLevelType.Shop;
            new GameObject("Round Director", typeof(RoundDirector));
            new GameObject("Truck Healer", typeof(TruckHealer)).transform.position = new Vector3(0f, 0f, -6f);
            GameObject truck = new GameObject("Level Point - Truck", typeof(LevelPoint));
            truck.transform.position = new Vector3(0f, 0f, -6f);
            truck.GetComponent<LevelPoint>().Truck = true;
            new GameObject("Level Point", typeof(LevelPoint)).transform.position = new Vector3(6f, 0f, 6f);
            var extraction = new GameObject("Extraction Point", typeof(ExtractionPoint));
            extraction.transform.SetPositionAndRotation(new Vector3(0f, 0f, 8f), Quaternion.Euler(0f, 180f, 0f));
            if (shop)
            {
                var manager = new GameObject("Shop Manager", typeof(ShopManager)).GetComponent<ShopManager>();
                manager.extractionPoint = extraction.transform;
                new GameObject("Cosmetic Shop Machine", typeof(CosmeticShopMachine)).transform.position = new Vector3(-5f, 0f, 4f);
            }
            else
            {
                var enemy = new GameObject("Enemy - Spinny", typeof(EnemyParent));
                enemy.transform.position = new Vector3(20f, 0f, 20f);
                GameObject body = Child(enemy, "Enable", Vector3.zero);
                body.AddComponent<Enemy>();
                body.AddComponent<EnemySpinny>();
                body.AddComponent<BoxCollider>();
                body.AddComponent<HurtCollider>().enemyHost = body.GetComponent<Enemy>();
            }
            BuildHud();
            PlayerRig.Build(LocalSteamId, LocalName, true, Vector3.zero, Quaternion.identity, 0);
        }

        private static void BuildHud()
        {
            var canvas = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas));
            canvas.SetActive(false);
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1280f, 720f);
            canvas.AddComponent<HUDCanvas>();
            GameObject health = UiChild(canvas.transform, "Health");
            health.AddComponent<HealthUI>().uiText = Text(health.transform, "Health Text", "100", new Vector2(-560f, 320f));
            GameObject energy = UiChild(canvas.transform, "Energy");
            energy.AddComponent<EnergyUI>().uiText = Text(energy.transform, "Energy Text", "40", new Vector2(-560f, 290f));
            GameObject info = UiChild(canvas.transform, "Item Info");
            info.AddComponent<ItemInfoUI>().uiText = Text(info.transform, "Item Info Text", "", new Vector2(0f, -300f));
            canvas.SetActive(true);
        }
    }
}
