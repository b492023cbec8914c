// Stand-in for the game's assembly (Assembly-CSharp): the bullet-script types (namespace Brave.BulletScript). Plain types; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Brave.BulletScript
{
    public class Bullet
    {
        public string BankName;

        public Projectile Projectile;
    }
    public class Script : Bullet
    {


        public AIBulletBank BulletBank;
    }
}
