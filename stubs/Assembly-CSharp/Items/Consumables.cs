// Stand-in for the game's assembly (Assembly-CSharp): the player's consumables.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class PlayerConsumables
{
    public int Currency;
    public int KeyBullets;
    public int ResourcefulRatKeys;
    public bool InfiniteKeys;

    public void Initialize()
    {
    }
}
