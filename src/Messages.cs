using FishNet.Broadcast;
using UnityEngine;

namespace HowToFishMon
{
    // Broadcasts; the wire layout is the hand-written serializers in Net.cs, not field order.
    public struct MonInfoMsg : IBroadcast
    {
        public int Owner;
        public bool Out, Shiny;
        public byte SpeciesId, Stage, Level, Type1, Type2;
        public string Name;
    }

    public struct MonPosMsg : IBroadcast
    {
        public int Owner;
        public Vector3 Pos;
        public float Yaw, HpFrac;
        public byte State;
        public bool InWater;
    }

    // Kind: 0 launch, 1 hit, 2 miss/no effect, 3 spread hit.
    public struct MonAttackMsg : IBroadcast
    {
        public int Owner;
        public byte Kind;
        public string Move;
        public Vector3 Pos, Dir;
        public float Eff;
        public bool Crit, InWater;
    }

    public struct MonSettingsMsg : IBroadcast
    {
        public string Payload;
    }

    public struct MonSellMsg : IBroadcast
    {
        public int ObjectId;
    }

    public struct MonPrankMsg : IBroadcast
    {
        public int Owner;
    }

    public struct MonRewardMsg : IBroadcast
    {
        public int Amount;
    }

    // Kind: 0 my ability is Ability, 1 Medic heal, 2 Treasure dig at Pos.
    public struct MonAbilityMsg : IBroadcast
    {
        public byte Kind;
        public string Ability;
        public Vector3 Pos;
    }

    public struct MonStatusMsg : IBroadcast
    {
        public int Owner, ObjectId;
        public bool Foe;
        public byte Cond;
        public float Seconds;
    }

    // Kind: Trade.Request..Cancel.
    public struct MonTradeMsg : IBroadcast
    {
        public int Owner, To, Session;
        public byte Kind;
        public string Payload;
    }

    // Kind: Battle.Request..Cancel; To -1 is everyone.
    public struct MonBattleMsg : IBroadcast
    {
        public int Owner, To, Session;
        public byte Kind;
        public string Payload;
    }
}
