// The start: the least game state a run needs, made from the game stand-in's types: the player is in the
// Foyer (the title screen left behind), its main gate in the room's top wall; a GameManager whose dungeon has
// one room (its cells naming it) and the floor's music controller, and whose floor list names the Foyer and two
// floors; the main camera and the game's UI root; the game's resources holding the player's character as a prefab
// (its body: a collider at its feet and a hitbox; its sprite, renderer and animator; its health; its gun's attach
// point), of which the one local PlayerController in that room is a copy (with its input, whose interact reads the
// E key); the game's PhysicsEngine and SteamManager; content databases holding one enemy and one boss (each entry's
// prefab), one gun (its module's bullet a projectile prefab), one coin and one passive item. The player walks with
// the held arrow keys inside its room, in the Foyer (so users and tests can take it to the gate) and in the run, and
// fires its gun with the Z key (a placeholder), again while it is held.
// With --title, the game's title screen (its menu, CreateTitleMenu) stands over that Foyer until a new game
// starts; the player is chosen (CharacterSelect) only then.
using Dungeonator;
using UnityEngine;

namespace EtgmGameHost
{
    internal static class GameSetup
    {
        private const int RoomCells = 32;

        internal static void Create()
        {
            new GameObject("SteamManager").AddComponent<SteamManager>();
            // The game's physics engine, on its own object: level loads replace the dungeon, not it.
            PhysicsEngine.Instance = new GameObject("PhysicsEngine").AddComponent<PhysicsEngine>();

            GameManager manager = new GameObject("GameManager").AddComponent<GameManager>();
            Dungeon dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            CellData[][] cells = new CellData[RoomCells][];
            RoomHandler room = new RoomHandler(new CellArea(new IntVector2(0, 0), new IntVector2(RoomCells, RoomCells)));
            for (int x = 0; x < RoomCells; x++)
            {
                cells[x] = new CellData[RoomCells];
                for (int y = 0; y < RoomCells; y++) cells[x][y] = new CellData(x, y) { parentRoom = room };
            }
            dungeon.data = new DungeonData(cells);
            dungeon.data.rooms.Add(room);
            dungeon.data.Entrance = room;
            manager.Dungeon = dungeon;
            manager.DungeonMusicController = dungeon.gameObject.AddComponent<DungeonFloorMusicController>();
            manager.dungeonFloors.Add(new GameLevelDefinition { dungeonSceneName = "tt_foyer", dungeonPrefabPath = "Base_Foyer" });
            manager.dungeonFloors.Add(new GameLevelDefinition { dungeonSceneName = "tt_castle", dungeonPrefabPath = "Base_Castle" });
            manager.dungeonFloors.Add(new GameLevelDefinition { dungeonSceneName = "tt5", dungeonPrefabPath = "Base_Gungeon" });

            // The main camera (its controller the game's camera), in front of the room and looking into it, and the game's UI
            // root: its GUI manager (drawn by a camera of its own), the notification banner, the three boss health bars and
            // the pause menu's panel.
            GameObject view = new GameObject("Main Camera") { tag = "MainCamera" };
            view.transform.position = new Vector3(RoomCells / 2f, RoomCells / 2f, -10f);
            view.AddComponent<Camera>();
            manager.MainCameraController = view.AddComponent<CameraController>();
            GameObject uiRoot = new GameObject("GameUIRoot");
            dfGUIManager uiManager = uiRoot.AddComponent<dfGUIManager>();
            uiManager.RenderCamera = uiRoot.AddComponent<Camera>();
            GameUIRoot ui = uiRoot.AddComponent<GameUIRoot>();
            ui.Manager = uiManager;
            ui.notificationController = uiRoot.AddComponent<UINotificationController>();
            ui.bossController = new GameObject("BossHealthBar").AddComponent<GameUIBossHealthController>();
            ui.bossController2 = new GameObject("BossHealthBar2").AddComponent<GameUIBossHealthController>();
            ui.bossControllerSide = new GameObject("BossHealthBarSide").AddComponent<GameUIBossHealthController>();
            ui.PauseMenuPanel = uiManager.AddControl<dfPanel>();
            ui.PauseMenuPanel.name = "PauseMenu";
            ui.PauseMenuPanel.IsVisible = false;

            // The Foyer: past the title screen, with the main gate (the door the party departs by) in the top wall.
            Foyer.DoMainMenu = false;
            manager.IsFoyer = true;
            new GameObject("FoyerGungeonDoor").AddComponent<FoyerGungeonDoor>().transform.position = new Vector3(RoomCells / 2f, RoomCells, 0f);

            // The player: a copy of its character's prefab from the game's resources, as the game makes its player; what is
            // its own goes on the copy: its input (player 0's actions, read from the keyboard), its stats and inventory, its
            // slot and room, and the host program's keys that walk it and fire its gun.
            PlayerController prefab = PlayerPrefab();
            BraveResources.Add(CharacterSelectController.GetCharacterPathFromIdentity(prefab.characterIdentity), ".prefab", prefab.gameObject);
            PlayerController player = Object.Instantiate(prefab);
            GameObject body = player.gameObject;
            body.name = "PlayerController";
            body.transform.position = new Vector3(RoomCells / 2f, RoomCells / 2f, 0f);
            body.AddComponent<BraveInput>().PlayerIndex = 0;
            player.stats = body.AddComponent<PlayerStats>();
            player.inventory = new GunInventory(player);
            player.PlayerIDX = 0;
            player.IsPrimaryPlayer = true;
            player.CurrentRoom = room;
            manager.PrimaryPlayer = player;
            body.AddComponent<PlayerWalk>();
            body.AddComponent<PlayerShoot>();

            EnemyDatabase enemies = new EnemyDatabase();
            enemies.Entries.Add(new EnemyDatabaseEntry { myGuid = "00000000000000000000000000000001", name = "Enemy", loadedPrefab = EnemyPrefab("00000000000000000000000000000001", "Enemy") });
            enemies.Entries.Add(new EnemyDatabaseEntry { myGuid = OldKingGuid, name = "Old King", loadedPrefab = OldKingPrefab() });
            EnemyDatabase.Instance = enemies;
            Gun gun = new GameObject("Gun").AddComponent<Gun>();
            gun.PickupObjectId = 0;
            PickupObjectDatabase pickups = new PickupObjectDatabase();
            pickups.Objects.Add(gun);
            // The gun's look (a sprite from its collection); the player holds a copy of it, as the game gives a character its starting gun.
            tk2dSpriteCollectionData gunCollection = new GameObject("GunCollection").AddComponent<tk2dSpriteCollectionData>();
            gunCollection.spriteDefinitions = new[] { new tk2dSpriteDefinition() };
            gun.gameObject.AddComponent<tk2dSprite>().Collection = gunCollection;
            // Its one module, as each gun of the game has: semi-automatic, firing its bullet prefab.
            ProjectileModule module = new ProjectileModule { shootStyle = ProjectileModule.ShootStyle.SemiAutomatic };
            module.projectiles.Add(GunBullet());
            gun.singleModule = module;
            gun.DefaultModule = module;
            player.CurrentGun = player.inventory.AddGunToInventory(Object.Instantiate(gun, body.transform), true);
            CurrencyPickup coin = new GameObject("Coin").AddComponent<CurrencyPickup>();
            coin.PickupObjectId = 1;
            pickups.Objects.Add(coin);
            PassiveItem item = new GameObject("Item").AddComponent<PassiveItem>();
            item.PickupObjectId = 2;
            pickups.Objects.Add(item);
            GameStatsManager.Load(); // the save loads at boot, as the game's does

            // The game's resources hold the pickup database with every pickup in it (PickupObjectDatabase.Instance
            // loads it when first asked) and a goop's definition; the dungeons hold the shared settings; the player
            // starts with its health (three hearts); and leaving a run for the main menu brings the title screen back
            // over the Foyer.
            BraveResources.Add("PickupObjectDatabase", ".asset", pickups);
            dungeon.sharedSettingsPrefab = new GameObject("SharedDungeonSettings").AddComponent<SharedDungeonSettings>();
            new GoopDefinition { name = "water goop" };
            player.healthHaver.SetHealthMaximum(3f);
            player.healthHaver.ForceSetCurrentHealth(3f);
            new GameObject("TitleReturn").AddComponent<TitleReturn>();
        }

        // The player's character, as the game's resources hold it: a body with its health, its body (a collider at its feet
        // and a hitbox), its sprite (from its collection, drawn by its mesh renderer with a material) and the sprite's
        // animator, its controller, and where it holds its gun (the height at which the game aims it, and a ping lands).
        // Kept out of the live scene under an inactive holder, as the enemy prefabs are.
        private static PlayerController PlayerPrefab()
        {
            GameObject body = LoadedPrefab("PlayerController");
            body.AddComponent<HealthHaver>();
            SpeculativeRigidbody rigidbody = body.AddComponent<SpeculativeRigidbody>();
            rigidbody.PixelColliders.Add(new PixelCollider { CollisionLayer = CollisionLayer.PlayerCollider, ManualOffsetX = -6, ManualOffsetY = -4, ManualWidth = 12, ManualHeight = 8 });
            rigidbody.PixelColliders.Add(new PixelCollider { CollisionLayer = CollisionLayer.PlayerHitBox, ManualOffsetX = -6, ManualOffsetY = -4, ManualWidth = 12, ManualHeight = 8 });
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            body.AddComponent<tk2dSprite>().Collection = new GameObject("PlayerCollection").AddComponent<tk2dSpriteCollectionData>();
            body.AddComponent<tk2dSpriteAnimator>();
            PlayerController player = body.AddComponent<PlayerController>();
            GameObject gunAttachPoint = new GameObject("GunAttachPoint");
            gunAttachPoint.transform.SetParent(body.transform);
            gunAttachPoint.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            player.gunAttachPoint = gunAttachPoint.transform;
            return player;
        }

        // The gun's bullet: a projectile prefab (a body, the projectile, and its sprite from a collection of its own, by which
        // a teammate's shot is told, drawn by its mesh renderer with a material), kept under an inactive holder as the other
        // loaded prefabs are.
        private static Projectile GunBullet()
        {
            GameObject bullet = LoadedPrefab("GunBullet");
            bullet.AddComponent<SpeculativeRigidbody>();
            bullet.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            tk2dSpriteCollectionData collection = new GameObject("GunBulletCollection").AddComponent<tk2dSpriteCollectionData>();
            collection.spriteDefinitions = new[] { new tk2dSpriteDefinition() };
            bullet.AddComponent<tk2dSprite>().Collection = collection;
            return bullet.AddComponent<Projectile>();
        }

        // A loaded prefab's object, under an inactive holder of its own.
        private static GameObject LoadedPrefab(string name)
        {
            GameObject loaded = new GameObject("LoadedPrefabs");
            loaded.SetActive(false);
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(loaded.transform);
            return prefab;
        }

        // An enemy's prefab, as its database entry loads it: a body with its health, its body (a collider at its feet and a
        // hitbox), its sprite (drawn by its mesh renderer with a material) and the sprite's animator, its AI actor, and
        // the bullet bank it fires from, whose one bullet is a projectile prefab of its own. Loaded prefabs are kept out
        // of the live scene under an inactive holder (inactive there, they run nothing), and copies of them come out
        // active, as copies of the game's prefabs do.
        private static AIActor EnemyPrefab(string guid, string name)
        {
            GameObject prefab = LoadedPrefab(name);
            HealthHaver health = prefab.AddComponent<HealthHaver>();
            health.SetHealthMaximum(10f);
            health.ForceSetCurrentHealth(10f);
            SpeculativeRigidbody rigidbody = prefab.AddComponent<SpeculativeRigidbody>();
            rigidbody.PixelColliders.Add(new PixelCollider { CollisionLayer = CollisionLayer.EnemyCollider, ManualOffsetX = -6, ManualOffsetY = -4, ManualWidth = 12, ManualHeight = 8 });
            rigidbody.PixelColliders.Add(new PixelCollider { CollisionLayer = CollisionLayer.EnemyHitBox, ManualOffsetX = -6, ManualOffsetY = -4, ManualWidth = 12, ManualHeight = 16 });
            prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("EnemySprite"));
            tk2dSpriteCollectionData collection = new GameObject(name + "Collection").AddComponent<tk2dSpriteCollectionData>();
            collection.spriteDefinitions = new[] { new tk2dSpriteDefinition() };
            prefab.AddComponent<tk2dSprite>().Collection = collection;
            prefab.AddComponent<tk2dSpriteAnimator>();
            AIActor actor = prefab.AddComponent<AIActor>();
            actor.EnemyGuid = guid;
            actor.ActorName = name;
            actor.IsNormalEnemy = true;
            GameObject bullet = new GameObject(name + "Bullet");
            bullet.transform.SetParent(prefab.transform.parent);
            bullet.AddComponent<SpeculativeRigidbody>();
            bullet.AddComponent<Projectile>();
            prefab.AddComponent<AIBulletBank>().Bullets.Add(new AIBulletBank.Entry { Name = "default", BulletObject = bullet });
            return actor;
        }

        // A boss, as the game holds one: the Old King (the boss whose identity the plug-in checks: its sprite collection,
        // animation library and throne) is an enemy prefab with a boss's health under a health bar, its intro and its death
        // controller, which handles its death by hand.
        private const string OldKingGuid = "5729c8b5ffa7415bb3d01205663a33ef";

        private static AIActor OldKingPrefab()
        {
            AIActor actor = EnemyPrefab(OldKingGuid, "Old King");
            actor.sprite.Collection.name = "Boss_Old_Bullet_King_Collection";
            actor.spriteAnimator.Library = new GameObject("Boss_Old_Bullet_King_Animation").AddComponent<tk2dSpriteAnimation>();
            HealthHaver health = actor.healthHaver;
            health.IsBoss = true;
            health.HasHealthBar = true;
            health.ManualDeathHandling = true;
            health.SetHealthMaximum(100f);
            health.ForceSetCurrentHealth(100f);
            actor.gameObject.AddComponent<GenericIntroDoer>();
            GameObject throne = new GameObject("OldBulletKingThrone");
            throne.transform.SetParent(actor.transform.parent);
            actor.gameObject.AddComponent<BulletKingDeathController>().thronePrefab = throne;
            return actor;
        }

        // The title screen over the Foyer, as the game starts: the camera's Pixelator and the GUI (a dfGUIManager
        // with its render camera) holding the title menu's five buttons, which share one atlas and one font.
        internal static void CreateTitleMenu()
        {
            Foyer.DoMainMenu = true;
            // No character is chosen on the title: the player waits for the new game's character selection.
            GameManager manager = GameManager.Instance;
            PlayerController player = manager.PrimaryPlayer;
            manager.PrimaryPlayer = null;
            player.gameObject.SetActive(false);
            new GameObject("CharacterSelect").AddComponent<CharacterSelect>().Player = player;
            if (Pixelator.Instance == null) Pixelator.Instance = new GameObject("Pixelator").AddComponent<Pixelator>();
            GameObject root = new GameObject("GUI Root");
            dfGUIManager gui = root.AddComponent<dfGUIManager>();
            gui.RenderCamera = root.AddComponent<Camera>();
            dfAtlas atlas = root.AddComponent<dfAtlas>();
            atlas.Material = new Material((Shader)null);
            dfFont font = root.AddComponent<dfFont>();
            font.Material = atlas.Material;
            font.Atlas = atlas;
            font.FontSize = 32;
            gui.DefaultAtlas = atlas;
            gui.DefaultFont = font;

            MainMenuFoyerController menu = new GameObject("MainMenu").AddComponent<MainMenuFoyerController>();
            menu.ContinueGameButton = TitleButton(gui, "ContinueGameButton", "CONTINUE");
            menu.NewGameButton = TitleButton(gui, "NewGameButton", "NEW GAME");
            menu.XboxLiveButton = TitleButton(gui, "XboxLiveButton", "SIGN IN");
            menu.ControlsButton = TitleButton(gui, "ControlsButton", "OPTIONS");
            menu.QuitGameButton = TitleButton(gui, "QuitGameButton", "QUIT");
            menu.ContinueGameButton.IsEnabled = false;
            menu.QuitGameButton.RelativePosition = new Vector3(0f, 400f, 0f);
        }

        private static dfButton TitleButton(dfGUIManager gui, string name, string text)
        {
            dfButton button = gui.AddControl<dfButton>();
            button.name = name;
            button.Atlas = gui.DefaultAtlas;
            button.Font = gui.DefaultFont;
            button.Text = text;
            button.CanFocus = true;
            button.Size = new Vector2(300f, 48f);
            return button;
        }
    }

    /// <summary>The Foyer's character selection after the title: with one character to choose, the player made at the
    /// start is chosen once the Foyer has taken over from the title.</summary>
    internal sealed class CharacterSelect : MonoBehaviour
    {
        internal PlayerController Player;

        private void Update()
        {
            GameManager manager = GameManager.Instance;
            if (Foyer.DoMainMenu || manager == null || manager.IsLoadingLevel || manager.PrimaryPlayer != null) return;
            Player.gameObject.SetActive(true);
            manager.PrimaryPlayer = Player;
            Destroy(gameObject);
        }
    }

    /// <summary>The main menu loaded again (GameManager.LoadMainMenu): once the Foyer's level has loaded under the title,
    /// the title screen stands over it as at the start, in place of the title of the last start.</summary>
    internal sealed class TitleReturn : MonoBehaviour
    {
        private bool loading;

        private void Update()
        {
            GameManager manager = GameManager.Instance;
            if (manager == null) return;
            bool loaded = loading && !manager.IsLoadingLevel;
            loading = manager.IsLoadingLevel;
            if (!loaded || !Foyer.DoMainMenu || !manager.IsFoyer || manager.PrimaryPlayer == null) return;
            MainMenuFoyerController title = FindObjectOfType<MainMenuFoyerController>();
            if (title != null)
            {
                if (title.NewGameButton != null && title.NewGameButton.GUIManager != null) Destroy(title.NewGameButton.GUIManager.gameObject);
                Destroy(title.gameObject);
            }
            GameSetup.CreateTitleMenu();
        }
    }

    /// <summary>The player walking, in the Foyer and in the run: held arrow keys move it, and its room's walls stop it.</summary>
    internal sealed class PlayerWalk : MonoBehaviour
    {
        private const float Speed = 8f;

        private void Update()
        {
            GameManager manager = GameManager.Instance;
            PlayerController player = GetComponent<PlayerController>();
            if (manager == null || Foyer.DoMainMenu || manager.IsLoadingLevel || player == null || player.CurrentRoom == null) return;
            Vector2 step = Vector2.zero;
            if (Input.GetKey(KeyCode.UpArrow)) step.y += 1f;
            if (Input.GetKey(KeyCode.DownArrow)) step.y -= 1f;
            if (Input.GetKey(KeyCode.RightArrow)) step.x += 1f;
            if (Input.GetKey(KeyCode.LeftArrow)) step.x -= 1f;
            if (step == Vector2.zero) return;
            CellArea area = player.CurrentRoom.area;
            Vector3 position = transform.position + (Vector3)(step * Speed * Time.deltaTime);
            position.x = Mathf.Clamp(position.x, area.basePosition.x + 0.5f, area.basePosition.x + area.dimensions.x - 0.5f);
            position.y = Mathf.Clamp(position.y, area.basePosition.y + 0.5f, area.basePosition.y + area.dimensions.y - 0.5f);
            transform.position = position;
        }
    }

    /// <summary>The player firing its gun with the shoot key, as the game's player controller fires a semi-automatic gun:
    /// pressed, the gun attacks; held, it attacks again each time the game's semi-automatic cooldown has passed (as a
    /// teammate's copy of the gun does on the other end); released, it ceases. Z is a placeholder key (the plug-in names
    /// none).</summary>
    internal sealed class PlayerShoot : MonoBehaviour
    {
        internal const KeyCode ShootKey = KeyCode.Z;
        private float held;

        private void Update()
        {
            GameManager manager = GameManager.Instance;
            PlayerController player = GetComponent<PlayerController>();
            Gun gun = player != null ? player.CurrentGun : null;
            if (gun == null) return;
            if (Input.GetKeyUp(ShootKey)) gun.CeaseAttack();
            if (manager == null || Foyer.DoMainMenu || manager.IsLoadingLevel) return;
            if (Input.GetKeyDown(ShootKey))
            {
                held = 0f;
                gun.Attack();
            }
            else if (Input.GetKey(ShootKey) && gun.IsFiring && (held += Time.deltaTime) > BraveInput.ControllerFakeSemiAutoCooldown)
            {
                held = 0f;
                gun.CeaseAttack();
                gun.Attack();
            }
        }
    }
}
