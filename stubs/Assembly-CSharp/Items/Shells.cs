// Stand-in for the game's assembly (Assembly-CSharp): items, pickups, chests, shops, NPCs. Plain types holding state; no game logic.
// Shells first written from the plug-in's declarations; members are filled from their callers in src/.

