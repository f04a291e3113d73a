/*
 * Cached accessors for private game fields and for Player.TakeInput, built once by the static
 * initializer. Requester checks that an object in a request belongs to the peer that sent it.
 */
using System;using System.Reflection;using HarmonyLib;using UnityEngine;
namespace Computer.TamedAnimals {
internal static class GameApi {
 internal static readonly AccessTools.FieldRef<BaseAI,Tameable> AiTame=AccessTools.FieldRefAccess<BaseAI,Tameable>("m_tamable");
 internal static readonly AccessTools.FieldRef<Vagon,ConfigurableJoint> CartJoint=AccessTools.FieldRefAccess<Vagon,ConfigurableJoint>("m_attachJoin");
 internal static readonly AccessTools.FieldRef<Vagon,GameObject> CartObject=AccessTools.FieldRefAccess<Vagon,GameObject>("m_attachedObject");
 internal static readonly AccessTools.FieldRef<MonsterAI,Character> TargetCreature=AccessTools.FieldRefAccess<MonsterAI,Character>("m_targetCreature");
 internal static readonly AccessTools.FieldRef<MonsterAI,StaticTarget> TargetStatic=AccessTools.FieldRefAccess<MonsterAI,StaticTarget>("m_targetStatic"); internal static readonly Func<Player,bool> TakeInput=AccessTools.MethodDelegate<Func<Player,bool>>(AccessTools.DeclaredMethod(typeof(Player),"TakeInput"));
 /// <summary>
 /// Returns the player only if its instance is found, is owned by sender, is alive, is not
 /// teleporting and lies within range of position; otherwise null. With the default range of 10, a
 /// player standing 12 units away yields null.
 /// </summary>
 internal static Player Requester(long sender,ZDOID playerId,Vector3 position,float range=10){ GameObject obj=ZNetScene.instance?ZNetScene.instance.FindInstance(playerId):null; Player player=obj?obj.GetComponent<Player>():null; return player&&player.GetOwner()==sender&&!player.IsDead()&&!player.IsTeleporting()&&Vector3.Distance(player.transform.position,position)<=range?player:null; }
}
}
