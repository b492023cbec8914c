// The start: the least game state a run needs (a GameManager whose dungeon has one room, one local
// PlayerController in that room, the game's SteamManager, and content databases holding one enemy and
// one gun), made from the game stand-in's types.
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

            GameManager manager = new GameObject("GameManager").AddComponent<GameManager>();
            Dungeon dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            CellData[][] cells = new CellData[RoomCells][];
            for (int x = 0; x < RoomCells; x++) cells[x] = new CellData[RoomCells];
            dungeon.data = new DungeonData(cells);
            RoomHandler room = new RoomHandler(new CellArea(new IntVector2(0, 0), new IntVector2(RoomCells, RoomCells)));
            dungeon.data.rooms.Add(room);
            dungeon.data.Entrance = room;
            manager.Dungeon = dungeon;

            GameObject body = new GameObject("PlayerController");
            body.transform.position = new Vector3(RoomCells / 2f, RoomCells / 2f, 0f);
            body.AddComponent<HealthHaver>();
            PlayerController player = body.AddComponent<PlayerController>();
            player.stats = body.AddComponent<PlayerStats>();
            player.PlayerIDX = 0;
            player.IsPrimaryPlayer = true;
            player.CurrentRoom = room;
            manager.PrimaryPlayer = player;

            EnemyDatabase enemies = new EnemyDatabase();
            enemies.Entries.Add(new EnemyDatabaseEntry { myGuid = "00000000000000000000000000000001", name = "Enemy" });
            EnemyDatabase.Instance = enemies;
            Gun gun = new GameObject("Gun").AddComponent<Gun>();
            gun.PickupObjectId = 0;
            PickupObjectDatabase.Instance.Objects.Add(gun);
        }
    }
}
